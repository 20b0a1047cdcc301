/*
 * Keeps a ledger of payments credited to originators or companies as "m" elements under a
 * "moneyMovements" element of the XML settings, and shows them in the web UI as an HTML table.
 * Reads come fresh from the read-only settings document on each enumeration, while every write
 * goes through StaticObjects.InvokeDirectSettingsModificationAndSave with a delegate that edits
 * the writable document. Adding a payment stamps id, owner, times and tenant on the pending item,
 * increments the owner's balance, records the returned balance and appends the element. Item
 * setters write back through OnEdited, matched by the id attribute, and a paid item refuses amount
 * changes and removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Input;
using SeldaLix.WebServer;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SIP.SoftswitchHighLevel;

namespace SeldaLix.Softswitch
{
    public class MoneyMovementsViewModel: BaseNotify
    {
        /// <summary>
        /// Lazy iterator that re-reads the settings on every enumeration, so it reflects the last
        /// save; it yields nothing when the moneyMovements element is absent, and each item is
        /// bound to this collection so its setters persist.
        /// </summary>
        public IEnumerable<MoneyMovementViewModel> Items
        {
            get
            {
                var root= StaticObjects.XmlSettingsDocument_readonly.Root.Element("moneyMovements");
                if (root != null)
                    foreach (var x in root.Elements("m"))
                        yield return MoneyMovementViewModel.FromXml(this, x);
            }
        }

        /// <summary>
        /// Pending item filled by the add form; its null owner means its setters change memory only
        /// and never call OnEdited.
        /// </summary>
        MoneyMovementViewModel _newItemToAdd = new MoneyMovementViewModel(null);
        public MoneyMovementViewModel NewItemToAdd
        {
            get { return _newItemToAdd; }
        }
        /// <summary>
        /// When true, the new payment gets PaidTime stamped at creation and is then locked against
        /// amount edits and removal.
        /// </summary>
        public bool NewItemToAdd_Paid{get;set;}

        public ICommand AddNewOriginatorPayment
        { 
            get
            {
                // The parameter is the originator id, so a null parameter fails at ToString; the
                // write check, lookup and amount check all throw before any balance or settings
                // change.
                return new DelegateCommandWithParameter(delegate(object p) 
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    string originatorId= p.ToString();
                    var originator= MainViewModel.Instance.Originators.Originators.FirstOrDefault(x=>x.OriginatorId==originatorId);
                    if(originator==null)
                        throw new ArgumentException("originator is not found by ID");
                    if(_newItemToAdd.Amount<=0)
                        throw new ArgumentException("Amount must be greater than zero");
                    AddNewOriginatorPayment2(
                        originator, 
                        _newItemToAdd,
                        NewItemToAdd_Paid);
                    // Swapped for a fresh object only after a successful add, so the stored item,
                    // which now carries an id, is not reused by the next add.
                    _newItemToAdd=new MoneyMovementViewModel(null);
                });
            }
        }
        /// <summary>
        /// Performs no write-access or amount check of its own; callers other than the command must
        /// validate first.
        /// </summary>
        public void AddNewOriginatorPayment2(OriginatorViewModel originator, MoneyMovementViewModel newItemToAdd, bool paid)
        {
            newItemToAdd.Id=Guid.NewGuid().ToString();
            newItemToAdd.ObjectId=originator.OriginatorId;
            newItemToAdd.ObjectType="originator";
            newItemToAdd.CreationTime=MainViewModel.Instance.DateTimeNowNonInterrupted;
            newItemToAdd.PaidTime=paid? (DateTime?)MainViewModel.Instance.DateTimeNowNonInterrupted : null;
            {
                // Within an originator's session the record takes that originator's tenant;
                // otherwise the context tenant is used, which is an empty string for the admin.
                if(WebThreadContext.CurrentOriginator!=null)
                    newItemToAdd.TenantId=WebThreadContext.CurrentOriginator.TenantId;
                else
                    newItemToAdd.TenantId=WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            }
            // The value AddBalance returns is stored as a snapshot; later Amount edits go through
            // OnEdited with saveOriginators false and change neither this value nor the balance.
            newItemToAdd.ObjectBalanceAfterIncrementing=originator.AddBalance(newItemToAdd.Amount);
            // Passing true makes the originators module write its changed balance into the same
            // document during the same save.
            AddItem(newItemToAdd, true);
        }
        void AddItem(MoneyMovementViewModel item, bool saveOriginators)
        {    
            // The moneyMovements element is created on first use, so an empty settings file
            // accepts its first payment.
            StaticObjects.InvokeDirectSettingsModificationAndSave(delegate(XDocument doc)
            {
                var root_moneyMovements= doc.Root.Element("moneyMovements");
                if(root_moneyMovements==null)
                {
                    root_moneyMovements= new XElement("moneyMovements");
                    doc.Root.Add(root_moneyMovements);
                }
                root_moneyMovements.Add(item.ToXml()); 
                if(saveOriginators)
                    MainViewModel.Instance.Originators.Save(doc,false);
            });
        }
        public ICommand AddNewCompanyPayment
        { 
            get
            {
                return new DelegateCommandWithParameter(delegate(object p) 
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    string companyId= p.ToString();
                    // Same validation as the originator command, but the lookup runs over
                    // CompaniesForWebUI.
                    var company= MainViewModel.Instance.Companies.CompaniesForWebUI.FirstOrDefault(x=>x.CompanyId==companyId);
                    if(company==null)
                        throw new ArgumentException("company is not found by ID");
                    if(_newItemToAdd.Amount<=0)
                        throw new ArgumentException("Amount must be greater than zero");
                    AddNewCompanyPayment2(
                        company,
                        _newItemToAdd,
                        NewItemToAdd_Paid);
                    _newItemToAdd=new MoneyMovementViewModel(null);
                });
            }
        }
        public void AddNewCompanyPayment2(Company company, MoneyMovementViewModel newItemToAdd, bool paid)
        {
            newItemToAdd.Id=Guid.NewGuid().ToString();
            newItemToAdd.ObjectId=company.CompanyId;
            newItemToAdd.ObjectType="company";
            newItemToAdd.CreationTime=MainViewModel.Instance.DateTimeNowNonInterrupted;
            newItemToAdd.PaidTime=paid? (DateTime?)MainViewModel.Instance.DateTimeNowNonInterrupted : null;
            // Unlike the originator path, the tenant comes from the context only.
            newItemToAdd.TenantId=WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            newItemToAdd.ObjectBalanceAfterIncrementing=company.AddBalance(newItemToAdd.Amount);
            // No originator save is needed here; the company's new balance is handled by
            // OnCompanyEdited right after.
            AddItem(newItemToAdd, false);
            MainViewModel.Instance.Companies.OnCompanyEdited(company);
        }
        /// <summary>
        /// Tries every element against every item, and ToXml_TryUpdate rewrites only elements whose
        /// id matches; throws if the moneyMovements element is missing.
        /// </summary>
        public void OnEdited(MoneyMovementViewModel[] items, bool saveOriginators)
        {            
            StaticObjects.InvokeDirectSettingsModificationAndSave(delegate(XDocument doc)
            {
                var root_moneyMovements= doc.Root.Element("moneyMovements");
                if(root_moneyMovements==null)
                    throw new Exception("moneyMovements XML element is not found");
                foreach(var x in root_moneyMovements.Elements())
                    foreach(var item in items)
                        item.ToXml_TryUpdate(x);
                if(saveOriginators)
                    MainViewModel.Instance.Originators.Save(doc,false);
            });
        }
        public void Remove(MoneyMovementViewModel item)
        { Remove(new[] { item}); }
        /// <summary>
        /// Returning right after x.Remove() ends the delegate, so one call removes at most one
        /// element, the first whose id matches any given item.
        /// </summary>
        public void Remove(MoneyMovementViewModel[] items)
        {
            StaticObjects.InvokeDirectSettingsModificationAndSave(delegate(XDocument doc)
            {
                var root_moneyMovements= doc.Root.Element("moneyMovements");
                if(root_moneyMovements==null)
                    throw new Exception("moneyMovements XML element is not found");
                foreach(var x in root_moneyMovements.Elements())
                    if(items.Any(item=> item.IdMatches(x)))
                    {
                        x.Remove();
                        return;
                    }
            });
        }

        /// <summary>
        /// Builds a settings module that purges one tenant's records when saved.
        /// </summary>
        public ISettingsModule GetRemoverForTenant(string tenantId)
        {
            return new RemoverForTenant(tenantId);
        }
        class RemoverForTenant: ISettingsModule
        {
            string _tenantId;
            public RemoverForTenant(string tenantId)
            {
                _tenantId=tenantId;
            }
            /// <summary>
            /// Loading is not supported; the remover is only meant to be run through Save.
            /// </summary>
            void ISettingsModule.Load(XDocument settings)
            {
                throw new NotSupportedException();
            }
            void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
            {
                var root_invoices= settings.Root.Element("moneyMovements");
                if(root_invoices==null)
                    return;
                // ToList takes a snapshot so x.Remove() does not alter the sequence being
                // enumerated; a missing tenantId attribute reads as null and matches only a null
                // tenant id.
                foreach(var x in root_invoices.Elements().ToList())
                    if((string)x.Attribute("tenantId")==_tenantId)
                        x.Remove();
            }
        }
    }

    /// <summary>
    /// One ledger record; the owner reference may be null, as for the pending form item, and then
    /// its setters only change memory.
    /// </summary>
    public class MoneyMovementViewModel: IDataElementForHtmlTable
    {
        private readonly MoneyMovementsViewModel _moneyMovements;
        public MoneyMovementViewModel(MoneyMovementsViewModel moneyMovements)
        {
            _moneyMovements= moneyMovements;
        }

        /// <summary>
        /// string, not Guid! Сompatibility with SIP_SoftSwitch Admin Panel.
        /// </summary>
        public string Id
        { 
            get;
            set;
        }
        public string TenantId
        { 
            get;
            set;
        }
        public DateTime CreationTime
        {
            get;
            set;
        }
        public DateTime? PaidTime
        {
            get;
            set;
        }
        /// <summary>
        /// Derived from PaidTime; setting the current value returns early, otherwise it stamps the
        /// current time or clears it and then persists.
        /// </summary>
        public bool Paid
        {
            get
            { return PaidTime!=null; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if(value==Paid)
                    return;
                if(value)
                    PaidTime= MainViewModel.Instance.DateTimeNowNonInterrupted;
                else
                    PaidTime= null;
                _moneyMovements?.OnEdited(new[]{ this }, false);
            }
        }

        /// <summary>
        /// Public fields so FromXml can fill them without the setters, which assert write access
        /// and persist.
        /// </summary>
        public string _serviceDescription;
        public string ServiceDescription
        { 
            get 
            { return _serviceDescription;}
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _serviceDescription=value;
                _moneyMovements?.OnEdited(new[]{ this }, false);
            }
        }
        public string _paymentDescription;
        public string PaymentDescription
        { 
            get 
            { return _paymentDescription;}
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _paymentDescription=value;
                _moneyMovements?.OnEdited(new[]{ this }, false);
            }
        }
        public decimal _amount;
        public decimal Amount
        { 
            get 
            { return _amount;}
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Once paid, the amount is locked; the table also stops rendering it as editable.
                if(PaidTime!=null)
                    throw new InvalidOperationException();
                _amount=value;
                _moneyMovements?.OnEdited(new[]{ this }, false);
            }
        }
        public string ObjectType
        {
            get;
            set;
        }
        public string ObjectId
        { 
            get;
            set;
        }
        public decimal? ObjectBalanceAfterIncrementing
        {
            get;
            set;
        }

        public ICommand Remove 
        { 
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    // Paid records cannot be deleted; with a null owner the command does nothing
                    // after this check.
                    if(PaidTime!=null)
                        throw new InvalidOperationException();
                    _moneyMovements?.Remove(this);
                });
            }
        }

        string IDataElementForHtmlTable.HtmlTableHeader
        {
            get
            {
                return ClientSideBindingProcedures.RenderHtmlPlaceholders("<tr>"+
                    "<th>Created<s3SstLink id='gui_invoices_created' showTooltip='true'/></th>"+
                    "<th>Paid<s3SstLink id='gui_invoices_paid' showTooltip='true'/></th>"+
                    "<th>Service description<s3SstLink id='gui_invoices_service_description' showTooltip='true'/></th>"+
                    "<th>Payment description<s3SstLink id='gui_invoices_payment_description' showTooltip='true'/></th>"+
                    "<th>Amount</th>"+
                    "<th>Balance<s3SstLink id='gui_invoices_balance' showTooltip='true'/></th>"+
                    "<th></th>"+ 
                    "</tr>", null, true);
            }
        }
        /// <summary>
        /// While PaidTime is null the description and amount cells render as s3EditText and a
        /// delete button is shown; once paid they render as plain s3Text and the button is omitted.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow
        {
            get
            {
                return string.Format("<tr><td><s3Text value='CreationTime' /></td>"+
                    "<td><s3CheckBox value='Paid' refreshPage='true' confirmation='Do you really want to change status of invoice?'/>"+
                    "<s3Text value='PaidTime' /></td>"+
                    "<td><s3"+(PaidTime==null? "Edit":"")+"Text value='ServiceDescription' /></td>"+
                    "<td><s3"+(PaidTime==null? "Edit":"")+"Text value='PaymentDescription' /></td>"+
                    "<td><s3"+(PaidTime==null? "Edit":"")+"Text value='Amount' /></td>"+
                    "<td><s3Text value='ObjectBalanceAfterIncrementing' /></td>"+
                    "<td>"+(PaidTime==null? "<s3Button text='delete' command='Remove' refreshPage='true' confirmation='Do you really want to delete the invoice?' />":"")+"</td></tr>");
            }
        }
        string IDataElementForHtmlTable.Id
        { get { return Id; } }

        public XElement ToXml()
        {
            return new XElement("m",
                ToXmlAttributes());
        }
        /// <summary>
        /// Shared by ToXml and ToXml_TryUpdate so new and rewritten elements carry the same
        /// attributes; null descriptions are written as empty strings, while Id, TenantId,
        /// ObjectType and ObjectId must be non-null because XAttribute rejects a null value.
        /// </summary>
        object[] ToXmlAttributes()
        {
            return new object[]{
                    new XAttribute("id", Id),
                    new XAttribute("tenantId", TenantId),
                    new XAttribute("objectType", ObjectType),
                    new XAttribute("objectId", ObjectId),
                    XmlHelper.ToXAttribute(ObjectBalanceAfterIncrementing,"objectBalanceAfterIncrementing"),
                    XmlHelper.ToXAttribute(Amount,"amount"),
                    XmlHelper.ToXAttribute(CreationTime,"creationTime"),
                    XmlHelper.ToXAttribute(PaidTime,"paidTime"),
                    new XAttribute("serviceDescription", ServiceDescription??""),
                    new XAttribute("paymentDescription", PaymentDescription??"")
                    };
        }
        /// <summary>
        /// A missing id attribute reads as null, so it matches only an item whose Id is also null.
        /// </summary>
        public bool IdMatches(XElement e)
        {
            if(Id!=(string)e.Attribute("id"))
                return false;
            return true;
        }
        public bool ToXml_TryUpdate(XElement e)
        {
            if(!IdMatches(e))
                return false;
            // ReplaceAttributes drops every existing attribute first, so attributes outside this
            // list, such as completionTime, disappear on the first edit.
            e.ReplaceAttributes(ToXmlAttributes());
            return true;
        }
        /// <summary>
        /// Missing tenantId becomes an empty string, and the legacy balance and paid-time
        /// attributes are read only when the current ones are absent.
        /// </summary>
        public static MoneyMovementViewModel FromXml(MoneyMovementsViewModel moneyMovements, XElement e)
        {
            var r= new MoneyMovementViewModel(moneyMovements){
                Id=(string)e.Attribute("id"),
                };
            r.TenantId=(string)e.Attribute("tenantId")??"";
            r.ObjectType=(string)e.Attribute("objectType");
            r.ObjectId=(string)e.Attribute("objectId");
            r.ObjectBalanceAfterIncrementing=XmlHelper.ToDecimalNullable(e.Attribute("objectBalanceAfterIncrementing"));
            if(r.ObjectBalanceAfterIncrementing==null)
                r.ObjectBalanceAfterIncrementing=XmlHelper.ToDecimalNullable(e.Attribute("objectBalanceAfterCompletion"));//compatibility to SIP_SoftSwitch Admin Panel
            // Amount and descriptions are set through their fields so loading neither asserts
            // write access nor writes the settings back.
            r._amount=XmlHelper.ToDecimal(e.Attribute("amount"));
            r.CreationTime=XmlHelper.ToDateTime(e.Attribute("creationTime"));
            r.PaidTime=XmlHelper.ToDateTimeNullable(e.Attribute("paidTime"));
            if(r.PaidTime==null)
                r.PaidTime=XmlHelper.ToDateTimeNullable(e.Attribute("completionTime"));//compatibility to SIP_SoftSwitch Admin Panel
            r._serviceDescription=(string)e.Attribute("serviceDescription");
            r._paymentDescription=(string)e.Attribute("paymentDescription");
            return r;
        }
    }
}
