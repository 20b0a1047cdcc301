/*
 * Keeps the service plans of every tenant in one shared list and offers a per-tenant view,
 * resolution of an originator's plan, XML persistence and a command that adds a plan. The
 * constructor registers the object as a settings module: Load fills the list from the
 * "servicePlans" element, and Save replaces that element. Any edit goes through
 * OnServicePlanEdited, which checks write access and requests a save of the whole module. A plan
 * is identified by its tenant id together with its plan id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    public class ServicePlansViewModel : ISettingsModule
    {
        /// <summary>
        /// Sentinel id meaning the originator is not billed: GetServicePlanForOriginator returns
        /// null for it, and ServicePlanIds offers it only when the current tenant enables it.
        /// </summary>
        public const string ServicePlanId_NoBilling = "[No billing]";
        /// <summary>
        /// The reference is readonly but the list is mutable and holds all tenants, so readers must
        /// filter by TenantId.
        /// </summary>
        public readonly List<ServicePlanViewModel> ServicePlansForAllTenants = new List<ServicePlanViewModel>();

        public IEnumerable<ServicePlanViewModel> ServicePlans
        {
            get
            {
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                // Only plans whose TenantId equals the current web user's tenant value are
                // returned, ordered by id.
                return ServicePlansForAllTenants.Where(x=>x.TenantId == tenantId).OrderBy(x => x.ServicePlanId);
            }
        }

        public IEnumerable<string> ServicePlanIds
        {
            get
            {
                var ids = this.ServicePlans.Select(x => x.ServicePlanId);
                if(WebThreadContext.CurrentTenantCL.EnableOriginatorServicePlanNoBilling)
                    ids = ids.Union(new string[] { ServicePlanId_NoBilling });
                return ids;
            }
        }

        /// <summary>
        /// An empty ServicePlanId climbs to the parent originator. The counter is checked before
        /// each climb and throws once it exceeds 20, allowing 21 hops, so a parent cycle ends in an
        /// exception. An empty id with no parent also throws. The lookup uses the originator's own
        /// TenantId, not the web user's.
        /// </summary>
        public ServicePlanViewModel GetServicePlanForOriginator(OriginatorViewModel originator, int parentRecursionCounter=0)
        {
            if(string.IsNullOrEmpty(originator.ServicePlanId))
            {
                var parent = originator.ParentOriginator;
                if (parent != null)
                {
                    if (parentRecursionCounter > 20)
                        throw new InvalidOperationException("parent originator ID recursion loop detected");
                    return this.GetServicePlanForOriginator(parent, parentRecursionCounter + 1);
                }
                else
                    throw new InvalidOperationException(string.Format("Service plan is not set for originator '{0}'", originator.OriginatorId));
            }
            else if(originator.ServicePlanId ==  ServicePlanId_NoBilling)
                return null;

            var plan = ServicePlansForAllTenants.FirstOrDefault(x => x.TenantId == originator.TenantId && x.ServicePlanId == originator.ServicePlanId);
            if (plan == null)
                throw new InvalidOperationException(string.Format("Service plan is not found by ID '{0}' for originator '{1}'", originator.ServicePlanId, originator.OriginatorId));

            return plan;
        }

        public ServicePlansViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        void ISettingsModule.Load(XDocument settings)
        {
            // A missing section leaves the list as it is; plans are appended without clearing
            // first.
            var e = settings.Root.Element("servicePlans");
            if (e != null)
            {
                foreach (var x in e.Elements("servicePlan"))
                    this.ServicePlansForAllTenants.Add(ServicePlanViewModel.FromXml(this, x));
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            if (invokedOnTimer) // only save settings when edited by user. Once a day settings are not changed and file savings would be useless
                return;
            var newServicePlans = new XElement("servicePlans");
            foreach (var servicePlan in this.ServicePlansForAllTenants)
            {
                newServicePlans.Add(servicePlan.ToXml());
            }
            // The old element and the whitespace after it are removed, and the new element is
            // appended at the end of the root, so its position in the file moves to the end.
            var e = settings.Root.Element("servicePlans");
            if (e != null)
            {
                XmlHelper.RemoveWithNextWhitespace(e);
            }
            settings.Root.Add(newServicePlans);
        }

        public bool UpdateFromOssBss(XElement root)
        {
            // Passes the "servicePlans" section name and a callback that empties the shared list.
            return OssBssUpdate.Apply(this, root, "servicePlans", () => this.ServicePlansForAllTenants.Clear());
        }

        /// <summary>
        /// Any single edit rewrites the whole module, covering every tenant's plans.
        /// </summary>
        public void OnServicePlanEdited(ServicePlanViewModel servicePlan)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        private bool ServicePlanExists(string id)
        {
            // Uniqueness is scoped to the current tenant, so two tenants may use the same plan id.
            var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            return this.ServicePlansForAllTenants.Any(x => x.TenantId == tId && x.ServicePlanId == id);
        }

        public ServicePlanViewModel NewServicePlan
        {
            get
            {
                // The form buffer for a new plan is kept in per-user web fields, not in this
                // shared object.
                return WebThreadContext.WebUserCommonFields.NewServicePlan;
            }
        }

        public ICommand AddNewServicePlan
        {
            get
            {
                return new DelegateCommand(delegate
                {
                    // Every check runs before the list changes, so a rejected or invalid request
                    // leaves the plans unchanged.
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    var id = this.NewServicePlan.ServicePlanId;
                    WebThreadContext.AssertValidId(id);
                    if (this.ServicePlanExists(id))
                        throw new ArgumentException("Service plan ID must be unique");
                    if (string.IsNullOrEmpty(this.NewServicePlan.PricelistId))
                        throw new ArgumentException("Please select tariff");
                    ServicePlanViewModel newServicePlan = new ServicePlanViewModel(this)
                    {
                        ServicePlanId = id,
                        TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
                        _pricelistId = this.NewServicePlan.PricelistId,
                    };
                    this.ServicePlansForAllTenants.Add(newServicePlan);
                    this.OnServicePlanEdited(newServicePlan);
                    // Only the id is cleared after the add, so the form resets while the chosen
                    // tariff stays selected.
                    this.NewServicePlan.ServicePlanId = "";
                    // The id is URL-encoded before being placed in the redirect header sent to the
                    // client.
                    WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/ServicePlanDetails.html?servicePlanId=" + HttpUtility.UrlEncode(id));
                });
            }
        }
    }
}
