/*
 * Keeps every tenant's companies in one in-memory list, loaded from and written back to a
 * "companies" element of the settings XML. Lookups filter that list by tenant id, and the
 * web-facing ones take the tenant from the current web thread context. Adding a company runs in
 * this order: check write access, check the id, check it is unique in the tenant, append the
 * company under lock, save the settings, then clear the form's id and send a redirect header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.SoftswitchHighLevel
{
    [ComVisible(false)]
    public class Companies : ISettingsModule
    {
        private readonly SoftswitchKernel _ssk;

        /// <summary>
        /// Shared list. Every read and write here locks on the list itself, except Load and the
        /// start of CompaniesForWebUI.
        /// </summary>
        private readonly List<Company>
         _companiesForAllTenants = new List<Company>();
        
        /// <summary>
        /// Hands out the live list, not a copy, so callers must lock on it themselves.
        /// </summary>
        internal List<Company>
         CompaniesForAllTenants
        {
            get { return _companiesForAllTenants; }
        }

        public Company GetById(string id, string tenantId)
        {
            lock(_companiesForAllTenants)
            {
                // Both the id and the tenant must match, so it returns null if the id exists only
                // under another tenant.
                return _companiesForAllTenants.FirstOrDefault(x => x.CompanyId == id && x.TenantId == tenantId);
            }
        }

        public List<Company> GetByTenantId(string tenantId)
        {
            lock(_companiesForAllTenants)
            {
                return _companiesForAllTenants.Where(x => x.TenantId == tenantId).ToList();
            }
        }

        public IEnumerable<Company> CompaniesForWebUI
        {
            get
            {
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                // Where is lazy, so the filter actually runs inside the lock when ToList executes.
                // Callers get a sorted snapshot, not a view of the list.
                IEnumerable<Company> r = _companiesForAllTenants.Where(x => x.TenantId == tId);
                lock (_companiesForAllTenants)
                {
                    return r.OrderBy(x => x.CompanyId).ToList();
                }
            }
        }

        public IEnumerable<String> CompanyIds
        {
            get
            {
                return CompaniesForWebUI.Select(x => x.CompanyId);
            }
        }

        internal bool CompanyExists(string id)
        {
            string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (_companiesForAllTenants)
            {
                // Uniqueness is per tenant: the same CompanyId may exist in other tenants.
                return _companiesForAllTenants.Any(x => x.TenantId == tId && x.CompanyId == id);
            }
        }

        public Companies(SoftswitchKernel ssk)
        {
            _ssk = ssk;
            StaticObjects.RegisterSettingsModule(this);
        }

        void ISettingsModule.Load(XDocument settings)
        {
            XElement companiesElement = settings.Root.Element("companies");
            // If there is no companies element, the list is left as it is.
            if (companiesElement == null)
                return;
            foreach (XElement e in companiesElement.Elements("company"))
            {
                Company company = Company.FromXml(this, e);
                // Entries are appended without clearing the list first, so loading twice
                // duplicates them.
                _companiesForAllTenants.Add(company);
            }
        }
        
        public void Save(XDocument settings, bool invokedOnTimer)
        {
            XElement companies = new XElement("companies");
            lock (_companiesForAllTenants)
            {
                foreach (Company company in _companiesForAllTenants)
                {
                    companies.Add(company.ToXml());
                }
            }
            XElement prev = settings.Root.Element("companies");
            // The old element is removed before the new one is added, so the root keeps a single
            // companies element.
            if (prev != null)
                prev.RemoveWithNextWhitespace();
            settings.Root.Add(companies);
        }

        public void OnCompanyEdited(Company company = null)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        public Company NewCompany
        {
            get
            {
                return WebThreadContext.WebUserCommonFields.NewCompany;
            }
        }

        public ICommand AddNewCompany
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    string id = NewCompany.CompanyId;
                    WebThreadContext.AssertValidId(id);
                    if (CompanyExists(id))
                    {
                        throw new ArgumentException("company ID must be unique");
                    }
                    // The new company takes its tenant from the context, like the uniqueness check
                    // above.
                    var c = new Company(this) {_companyId = id, TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin};
                    lock (_companiesForAllTenants)
                    {
                        _companiesForAllTenants.Add(c);
                    }
                    OnCompanyEdited(c);
                    // Clears the form's id only after the save, so the next add starts with an
                    // empty field.
                    NewCompany._companyId = "";
                    // The id is URL-encoded before it goes into the redirect query string.
                    WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/CompanyDetails.html?companyId=" + HttpUtility.UrlEncode(id));
                });
            }
        }

        public void OnTimer1S()
        {
            
        }
    }
}
