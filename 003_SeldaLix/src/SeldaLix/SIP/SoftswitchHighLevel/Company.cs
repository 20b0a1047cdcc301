/*
 * Models one tenant's company account, which holds an identifier, a balance and a maximum credit,
 * and supports XML persistence and a row in the web UI's HTML table. When the company is attached
 * to a Companies collection, changing its ID checks web permissions and uniqueness. It then
 * rewrites the matching money movements and ESMEs to the new ID before storing it and notifying
 * the collection. Balance edits from the web UI become money movements instead of direct
 * assignments. AddBalance changes the balance on the GUI thread and blocks the caller until that
 * work has run. FromXml assigns backing fields directly, so loading skips the setters' access
 * checks and notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

using SeldaLix.WebServer;
using System.Runtime.InteropServices;

namespace SeldaLix.SIP.SoftswitchHighLevel
{
    [ComVisible(false)]
    public class Company : IDataElementForHtmlTable
    {
        /// <summary>
        /// Owning collection; it is null for instances made with the parameterless constructor, and
        /// then the CompanyId setter only stores the value.
        /// </summary>
        private readonly Companies _companies;

        public Company() { }
        public Company(Companies companies) { _companies = companies; }

		/// <summary>
		/// FromXml assigns this directly, so loaded IDs skip the validation, uniqueness check and
		/// propagation done by the setter.
		/// </summary>
		public string _companyId;
        public string CompanyId
        {
            get { return _companyId; }
            set
            {
                // A detached company has no collection to check against or notify, so the new ID
                // is stored as is.
                if (_companies == null) { _companyId = value; return; }

                // Employees are refused before the general write-access check runs.
                if (WebThreadContext.CurrentEmployee != null) throw new UnauthorizedAccessException("CompanyID modification is not allowed for employees");

                WebThreadContext.AssertWriteAccessForWebAPI();
                WebThreadContext.AssertValidId(value);

                if (string.IsNullOrEmpty(value)) throw new ArgumentException("ID must not be empty");
                // Setting the current ID again returns after validation, so nothing is rewritten
                // and no edit notification is raised.
                if (value == _companyId) return;
                // An ID already used by another company is rejected; the check is delegated to the
                // owning collection.
                if (_companies.CompanyExists(value)) throw new ArgumentException("company ID must be unique");

                //modify money movements
                if (MainViewModel.Instance.MoneyMovements != null)
                {
                    // Matching uses the old _companyId, so this block must run before the field is
                    // overwritten below. The edited movements are gathered so OnEdited gets them
                    // in one call.
                    var mms = new List<MoneyMovementViewModel>();
                    foreach (var mm in MainViewModel.Instance.MoneyMovements.Items.Where(x => x.TenantId == TenantId && x.ObjectType == "company" && x.ObjectId == _companyId))
                    {
                        mm.ObjectId = value;
                        mms.Add(mm);
                    }
                    MainViewModel.Instance.MoneyMovements.OnEdited(mms.ToArray(), false);
                }

                //modify ESMEs
                if (MainViewModel.Instance.Esmes != null)
                {
                    // Like the money movements, the ESMEs are matched on the old ID, which is
                    // still in _companyId at this point.
                    foreach (var esme in MainViewModel.Instance.Esmes.EsmesForAllTenants.Where(x => x.TenantId == TenantId && x.CompanyId == _companyId)) esme._companyId = value;
                    MainViewModel.Instance.Esmes.OnEsmeEdited(null);
                }

                //set the new id
                _companyId = value;

                _companies.OnCompanyEdited(null);
            }
        }

        public int? CompanyIdInt32 { get; set; }

        public string TenantId { get; set; }

        public decimal Balance { get; set; }
        /// <summary>
        /// The setter never assigns Balance. It records the difference as a company payment, and
        /// that payment is what changes the balance. For example, with Balance at 100, setting 150
        /// adds a payment of 50, while setting 100 adds nothing. Values must lie from 0 to
        /// 100000000.
        /// </summary>
        public decimal BalanceForWebUI
        {
            get { return Balance; }
            set 
            {
                if (value < 0) throw new ArgumentException("Balance must not be negative");
                if (value > 100000000) throw new ArgumentException("Balance is above max allowed value");

                var diff = value - Balance;
                if (diff != 0) MainViewModel.Instance.MoneyMovements.AddNewCompanyPayment2(this, new MoneyMovementViewModel(null) { Amount = diff, ServiceDescription = "", PaymentDescription = string.Format("manual company balance update") }, false);
            }
        }

        /// <summary>
        /// Runs the increment on the GUI thread and waits on an auto-reset handle that the delegate
        /// sets after it captures the new balance. Because of that, res is read only after the
        /// update. For example, Balance 10 with addValue -3 returns 7.
        /// </summary>
        public decimal AddBalance(decimal addValue)
        {
            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            decimal res = 0;

            MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
            {
                Balance += addValue;
                res = Balance;
                waitHandle.Set();
            }, true);

            waitHandle.WaitOne();

            waitHandle.Dispose();
            return res;
        }

		/// <summary>
		/// FromXml assigns this directly, bypassing the write-access check and the edit
		/// notification in MaxCredit.
		/// </summary>
		public decimal _maxCredit;
        public decimal MaxCredit
        {
            get { return _maxCredit; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 0) throw new ArgumentException("Max credit must not be negative");
                if (value > 100000000) throw new ArgumentException("Max credit is above max allowed value");
                _maxCredit = value;
                _companies.OnCompanyEdited(this);
            }
        }


        /// <summary>
        /// removes the company with all its payments and ESMEs
        /// </summary>
        public ICommand Remove
        {
            get
            {
                // The command removes the company's money movements first, then its ESMEs, then
                // the company itself from the shared list under that list's lock, and finally
                // notifies the collection.
                return new DelegateCommand(delegate
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    // ToArray materialises the filtered, sorted query before anything is removed
                    // from the collection it reads.
                    MainViewModel.Instance.MoneyMovements?.Remove(MoneyMovements.ToArray());

                    //remove esmes
                    if (MainViewModel.Instance.Esmes != null) foreach (var esme in MainViewModel.Instance.Esmes.EsmesForAllTenants.Where(x => x.TenantId == TenantId && x.CompanyId == _companyId)) esme.Remove.Execute(null);

                    lock (_companies.CompaniesForAllTenants) _companies.CompaniesForAllTenants.Remove(this);

                    _companies.OnCompanyEdited(this);
                });
            }
        }

        /// <summary>
        /// Selects movements of type "company" for this ID and tenant, newest first. Because it
        /// matches the current CompanyId, it must be read before an ID change if the old movements
        /// are wanted.
        /// </summary>
        public IEnumerable<MoneyMovementViewModel> MoneyMovements { get { return MainViewModel.Instance.MoneyMovements.Items.Where(x => x.ObjectType == "company" && x.ObjectId == CompanyId && x.TenantId == TenantId).OrderByDescending(x => x.CreationTime); } }

        public XElement ToXml()
        {
            // A null TenantId is written as an empty string, which matches the default FromXml
            // uses when the attribute is missing.
            return new XElement("company",
                    new XAttribute("id", CompanyId),
                    new XAttribute("tenantId", TenantId ?? ""),
                    XmlHelper.ToXAttribute(Balance, "balance"),
                    XmlHelper.ToXAttribute(MaxCredit, "maxCredit")
            );
        }

        /// <summary>
        /// The ID is set through the field so that loading does not trigger the ID-change logic,
        /// then the shared overload fills in the remaining attributes.
        /// </summary>
        public static Company FromXml(Companies companies, XElement e)
        {
            var r = new Company(companies)
            {
                _companyId = (string)e.Attribute("id"),
            };
            FromXml(r, e);
            return r;
        }

        public static void FromXml(Company r, XElement e)
        {
            try
            {
                r.TenantId = (string)e.Attribute("tenantId") ?? "";
                r.Balance = XmlHelper.ToDecimal(e.Attribute("balance"));
                r._maxCredit = XmlHelper.ToDecimal(e.Attribute("maxCredit"));
            }
            catch (Exception ex)
            {
                // The rethrown message includes the whole XML element, which shows the failing
                // entry; the original exception is kept only as its message text.
                throw new Exception(string.Format("can not load entity from XML {0}: {1}", e, ex.Message));
            }
        }

        string IDataElementForHtmlTable.HtmlTableHeader => ClientSideBindingProcedures.RenderHtmlPlaceholders(string.Format("<tr>" +
                "<th>Id</th>" +
                "<th>Balance ({0})</th>" +
                "<th></th>" +
            "</tr>", WebThreadContext.BaseCurrency), null, true);

        /// <summary>
        /// The ID is HTML-encoded where it is shown in the cell and URL-encoded where it is used as
        /// a query value in the links.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr>" +
                "<td>{0}</td>" +
                "<td><s3EditText value='BalanceForWebUI' width='65px' refreshTable='true' /> <a href='/Invoices.html?company={1}' title='invoices' style='text-decoration: none'>+</a></td>" +
                "<td><a href='/CompanyDetails.html?companyId={1}'>details...</a> <a href='/Invoices.html?company={1}' >invoices...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the company?' /></td>" +
            "</tr>"
            , HttpUtility.HtmlEncode(CompanyId), HttpUtility.UrlEncode(CompanyId));

        string IDataElementForHtmlTable.Id => CompanyId;
    }
}
