using SeldaLix.SIP.MvvmLevel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Input;
using System.Web;
namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Holds the imported CDR sets of all tenants and saves them in the settings file.
    /// Tenant-facing members filter by the current tenant, which is empty for the admin.
    /// </summary>
    public class ImportedCdrSetsViewModel : ISettingsModule
    {
        private readonly List<ImportedCdrSetViewModel> _importedCdrSets = new List<ImportedCdrSetViewModel>();
        public ImportedCdrSetsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }
        public List<ImportedCdrSetViewModel> ImportedCdrSetsForAllTenants
        {
            get { return _importedCdrSets; }
        }
        public IEnumerable<ImportedCdrSetViewModel> ImportedCdrSets
        {
            get
            {
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                // Returns a copied list, so callers enumerate it outside the lock. The admin sees
                // only sets whose TenantId is empty.
                lock (_importedCdrSets)
                    return _importedCdrSets.Where(x => x.TenantId == tId).OrderBy(x => x.ImportedCdrSetId).ToList();
            }
        }
        public IEnumerable<string> ImportedCdrSetIds
        {
            get
            {
                // Covers every tenant and always includes "". Union also collapses ids that two
                // tenants share.
                return _importedCdrSets.Select(x => x.ImportedCdrSetId).OrderBy(x => x).Union(new[] { "" });
            }
        }
        private bool ImportedCdrSetExists(string id)
        {
            string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (_importedCdrSets)
                return _importedCdrSets.Any(x => x.TenantId == tId && x.ImportedCdrSetId == id);
        }
        public ImportedCdrSetViewModel NewImportedCdrSet
        {
            get
            {
                return WebThreadContext.WebUserCommonFields.NewImportedCdrSet;
            }
        }

        public ICommand AddNewImportedCdrSet
        {
            get
            {
                return new DelegateCommand(
              () =>
              {
                  string id = NewImportedCdrSet.ImportedCdrSetId;
                  WebThreadContext.AssertValidId(id);
                  // Uniqueness is checked only within the current tenant.
                  if (ImportedCdrSetExists(id))
                  {
                      throw new System.ArgumentException("ID must be unique");
                  }
                  var ics = new ImportedCdrSetViewModel { TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin, ImportedCdrSetId = id };
                  lock (_importedCdrSets)
                      _importedCdrSets.Add(ics);
                  OnImportedCdrSetEdited(ics);
                  // Clears the form so the next add starts blank.
                  NewImportedCdrSet.InitializeDefaultFieldsForNewImportedCdrSet();
                  WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/ImportedCdrSetDetails.html?id=" + HttpUtility.UrlEncode(id));
              });
            }
        }

        void ISettingsModule.Load(XDocument settings)
        {
            var importedCdrSetsElement = settings.Root.Element("importedCdrSets");
            if (importedCdrSetsElement != null)
            {
                lock (_importedCdrSets)
                    foreach (var e in importedCdrSetsElement.Elements("importedCdrSet"))
                    {
                        var ics = ImportedCdrSetViewModel.FromXml(e);
                        _importedCdrSets.Add(ics);
                    }
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            // Saves on the timer are skipped. Sets are written only after an explicit edit.
            if (invokedOnTimer)
            {
                return;
            }
            var importedCdrSetsElement = new XElement("importedCdrSets");
            lock (_importedCdrSets)
                foreach (var ics in _importedCdrSets)
                {
                    importedCdrSetsElement.Add(ics.ToXml());
                }
            // The old element is removed before the new one is added, so the settings keep a
            // single copy.
            var oldElement = settings.Root.Element("importedCdrSets");
            if (oldElement != null)
            {
                oldElement.RemoveWithNextWhitespace();
            }
            settings.Root.Add(importedCdrSetsElement);
        }

        public void OnImportedCdrSetEdited(ImportedCdrSetViewModel ics)
        {
            // The form instance used to add new sets is not stored, so edits to it never trigger a
            // save.
            if (ics.InstanceToAddNewItems)
            {
                return;
            }
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }
    }
}
