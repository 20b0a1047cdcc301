/*
 * Keeps the tenant registry: a dictionary of tenant view models keyed by tenant ID, where the
 * empty ID "" is the admin tenant, guarded by a lock on the dictionary itself. Callers get
 * snapshot lists, filtered views for the web UI and call filters, and lookups by ID. As a settings
 * module, it reads and writes a "tenants" XML element. Tenants are created by copying a template
 * tenant, and edits trigger saves of this and any affected modules, optionally after deleting
 * every entity linked to the tenant. Timer hooks run per-tenant maintenance every ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;


namespace SeldaLix.Softswitch
{
    /// <summary>
    /// The constructor registers the instance with StaticObjects as a settings module, so loading
    /// and saving arrive through the explicit ISettingsModule methods.
    /// </summary>
    public class TenantsViewModel: BaseNotify, ISettingsModule
    {
        /// <summary>
        /// The only store of tenants; it also serves as the lock object for every access outside
        /// the constructor and Load.
        /// </summary>
        private readonly Dictionary<string, TenantViewModel> _tenantsById = new Dictionary<string, TenantViewModel>();
        /// <summary>
        /// Template bound to the new-tenant form; it is created with a null parent and is never put
        /// in the dictionary, and AddNewTenant copies its fields.
        /// </summary>
        private readonly TenantViewModel _newTenant;

        /// <summary>
        /// Both properties return copies made under the lock, so callers can enumerate them without
        /// holding it.
        /// </summary>
        public List<TenantViewModel> Tenants { get { lock (_tenantsById) return _tenantsById.Values.ToList(); } }
        public List<string> TenantIds { get { lock (_tenantsById) return _tenantsById.Keys.ToList(); } }

        public void RemoveTenant(string id)
        {
            lock (_tenantsById)
                _tenantsById.Remove(id);
        }

        /// <summary>
        /// With the default false, a missing ID makes the indexer throw KeyNotFoundException; with
        /// true, TryGetValue leaves val null and null is returned.
        /// </summary>
        public TenantViewModel GetTenantById(string id, bool returnNullIfNotFound = false)
        {
            lock (_tenantsById)
            {
                if (returnNullIfNotFound)
                {
                    TenantViewModel val;
                    _tenantsById.TryGetValue(id, out val);
                    return val;
                }
                return _tenantsById[id];
            }
        }

        // --- TenantsForWebUi ---
        public bool ShowExpiredTenants { get; set; }

        /// <summary>
        /// Excludes the admin tenant (empty ID), and expired trials unless ShowExpiredTenants is
        /// set. Order is most current channels first, then latest web login, then latest
        /// registration; for example, two tenants with 3 channels each are ordered by who logged in
        /// last.
        /// </summary>
        public IEnumerable<TenantViewModel> TenantsForWebUi
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                IEnumerable<TenantViewModel> list;
                lock (_tenantsById)
                {
                    list = _tenantsById.Values.Where(x => !string.IsNullOrEmpty(x.TenantId));

                    if (!ShowExpiredTenants)
                        list = list.Where(x => !x.TrialIsExpired);

                    // The Where clauses are lazy; ToList materializes them while the lock is still
                    // held, so the returned list never enumerates the dictionary after release.
                    list = list.OrderByDescending(x => x.CurrentChannelsCount)
                        .ThenByDescending(x => x.LastWebLoginTime)
                        .ThenByDescending(x => x.RegisteredTime)
                        .ToList();
                }
                return list;
            }
        }

        /// <summary>
        /// Admin and expired-trial tenants are excluded; the IDs come back sorted ascending.
        /// </summary>
        public IEnumerable<string> TenantIdsToFilterCalls
        {
            get
            {
                lock (_tenantsById)
                    return _tenantsById.Values
                        .Where(x => !string.IsNullOrEmpty(x.TenantId) && !x.TrialIsExpired)
                        .Select(x => x.TenantId)
                        .OrderBy(x => x)
                        .ToList();
            }
        }

        /// <summary>
        /// The source list never contains "", so Union appends exactly one empty item after the
        /// sorted IDs.
        /// </summary>
        public IEnumerable<string> TenantIdsToFilterCallsWithEmptyItem { get { return TenantIdsToFilterCalls.Union(new[]{ "" }); } }

        public TenantsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);

            // empty tenant is admin
            if (!_tenantsById.ContainsKey(""))
                _tenantsById.Add("", new TenantViewModel(this, "") {RegisteredTime = DateTime.Now});

            // Built after the admin entry exists, so GetNewUniqueTenantId returns its first
            // candidate here; the template starts with 30 channels and 10 CPS.
            _newTenant = new TenantViewModel(null, GetNewUniqueTenantId());
            _newTenant.RegisteredFromIpAddress = "";
            _newTenant.MaxChannelsCount = 30;
            _newTenant.MaxCps = 10;

        }

        public void Dispose()
        {
            lock (_tenantsById)
                foreach (var tenant in _tenantsById.Values)
                    tenant.Dispose();
        }

        // ------------ settings ---------------

        void ISettingsModule.Load(XDocument settings)
        {
            // Without a "tenants" element, only the constructor's admin tenant remains.
            var tenants = settings.Root.Element("tenants");
            if (tenants != null)
                foreach (var child in tenants.Elements("tenant"))
                {
                    var tenant = TenantViewModel.FromXml(this, child);
                    // The first entry wins for a duplicate ID. The admin tenant "" that the
                    // constructor adds is replaced by the saved one (its e-mails and settings).
                    if (!_tenantsById.ContainsKey(tenant.TenantId) || tenant.TenantId == "")
                        _tenantsById[tenant.TenantId] = tenant;
                }
        }

        /// <summary>
        /// The new element is built under the lock, then the old one is removed with its trailing
        /// whitespace and the new one is appended, so the tenants element ends up last in the root
        /// after each save.
        /// </summary>
        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            var tenants = new XElement("tenants");
            lock (_tenantsById)
            {
                foreach (var tenant in _tenantsById.Values)
                    tenants.Add(tenant.ToXml());
            }

            var toRemove = settings.Root.Element("tenants");
            if (toRemove != null)
                XmlHelper.RemoveWithNextWhitespace(toRemove);

            settings.Root.Add(tenants);
        }

        /// <summary>
        /// The callback passed to Apply clears every non-admin tenant; the keys are copied with
        /// ToList because removing while enumerating Keys would throw InvalidOperationException.
        /// </summary>
        public bool UpdateFromOssBss(XElement root)
        {
            // The admin tenant "" is kept: Load ignores a saved "" tenant.
            return OssBssUpdate.Apply(this, root, "tenants", () => { lock (_tenantsById) foreach (var id in _tenantsById.Keys.Where(x => x != "").ToList()) _tenantsById.Remove(id); });
        }

        /// <summary>
        /// Collects the modules whose data changed and saves only those plus this module. The
        /// tenant itself is not removed from the dictionary here; RemoveTenant does that.
        /// </summary>
        public void OnTenantEdited(TenantViewModel tenant, bool deleteAllOtherEntities = false)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            var reinitialized = new List<ISettingsModule>();

            if (deleteAllOtherEntities)
            {
                // Each collection drops every entity whose TenantId matches, and its module is
                // queued so the deletion is saved.
                var deleteAllEntitiesLinkedToTenantId = tenant.TenantId;

                MainViewModel.Instance.Originators.OriginatorsForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.Originators);

                MainViewModel.Instance.Terminators.TerminatorsForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.Terminators);

                MainViewModel.Instance.RoutingGroups.RoutingGroupsForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.RoutingGroups);

                MainViewModel.Instance.Pricelists.PricelistsForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.Pricelists);

                MainViewModel.Instance.ServicePlans.ServicePlansForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.ServicePlans);

                MainViewModel.Instance.Gateways.GatewaysForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.Gateways);

                MainViewModel.Instance.Suppliers.SuppliersForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.Suppliers);

                MainViewModel.Instance.DialerCampaigns.DialerCampaignsForAllTenants.RemoveAll(x => x.TenantId == deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.DialerCampaigns);

                // Money movements and SIM recharge codes are not cleared directly; the remover
                // objects they return go into the save list instead.
                reinitialized.Add(MainViewModel.Instance.MoneyMovements.GetRemoverForTenant(deleteAllEntitiesLinkedToTenantId));
                reinitialized.Add(SimRechargeCodesViewModel.GetRemoverForTenant(deleteAllEntitiesLinkedToTenantId));

                // Notification settings are keyed by tenant ID, so a single key removal covers the
                // tenant.
                MainViewModel.Instance.NotificationSettings.NotificationsSettingsForAllTenants.Remove(deleteAllEntitiesLinkedToTenantId);
                reinitialized.Add(MainViewModel.Instance.NotificationSettings);
            }

            reinitialized.Add(this);
            StaticObjects.InvokeSaveSettingsModules(reinitialized);
        }

        /// <summary>
        /// Tries counter 1, 2, 3… and returns the first candidate not yet a key; if 1 and 2 are
        /// taken, the one built from 3 is returned. The lock is taken per probe only, so
        /// AddNewTenant repeats the duplicate check under the lock.
        /// </summary>
        private string GetNewUniqueTenantId()
        {
            var counter = 1;
            while (true)
            {
                var newCandidate = "T" + counter + "@seldalix.example";
                lock (_tenantsById)
                    if (!_tenantsById.ContainsKey(newCandidate))
                        return newCandidate;
                counter++;
            }
        }

        public TenantViewModel NewTenant { get { return _newTenant; } }

        /// <summary>
        /// Each get builds a new command. The new tenant copies limits, password, IP, registration
        /// info and trial days from the template and takes its time from the non-interrupted clock.
        /// </summary>
        public ICommand AddNewTenant
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    var tenantId = _newTenant.TenantId;
                    // Exact, case-sensitive comparison: only "admin" itself is rejected.
                    if (tenantId == "admin")
                        throw new ArgumentException("admin user name is not allowed");

                    var newTenant = new TenantViewModel(this, tenantId)
                    {
                        MaxChannelsCount = _newTenant.MaxChannelsCount,
                        MaxCps = _newTenant.MaxCps,
                        Password = _newTenant.Password,
                        RegisteredFromIpAddress = _newTenant.RegisteredFromIpAddress,
                        RegistrationInfo = _newTenant.RegistrationInfo,
                        RegisteredTime = MainViewModel.Instance.DateTimeNowNonInterrupted,
                        _maxTrialDaysAfterRegistration = _newTenant._maxTrialDaysAfterRegistration,
                    };

                    // Both uniqueness checks run before Add, so a failure leaves the dictionary
                    // unchanged.
                    lock (_tenantsById)
                    {
                        if (_tenantsById.ContainsKey(tenantId))
                            throw new ArgumentException(string.Format("Tenant ID '{0}' already exists", tenantId));

                        MainViewModel.Instance.AssertUniqueWebUiAuthUser(newTenant.TenantId);

                        _tenantsById.Add(tenantId, newTenant);
                    }


                    // Called outside the lock; it asserts web write access and saves this module.
                    OnTenantEdited(newTenant);

                    // The new ID is generated after the add, so it skips the one just taken;
                    // channels, CPS, registration info and trial days stay as defaults for the
                    // next tenant.
                    _newTenant.TenantId = GetNewUniqueTenantId();
                    _newTenant.Password = "";
                    _newTenant.RegisteredFromIpAddress = "";
                });
            }
        }

        public ICommand ClearDatabaseNotUsedByTenants
        {
            get
            {
                // The whole sweep holds the lock. Entities whose TenantId is not a key are
                // removed, and admin entities survive because "" is a key. The ToList copies let
                // each loop continue if Remove changes the source collection.
                return new DelegateCommand(() =>
                {
                    lock (_tenantsById)
                    {
                        foreach (var val in MainViewModel.Instance.Gateways.GatewaysForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        foreach (var val in MainViewModel.Instance.Pricelists.PricelistsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        foreach (var val in MainViewModel.Instance.RoutingGroups.RoutingGroupsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        foreach (var val in MainViewModel.Instance.Originators.OriginatorsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        foreach (var val in MainViewModel.Instance.Terminators.TerminatorsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }

                        foreach (var val in MainViewModel.Instance.Sims.SimsForAllTenants.Values.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        foreach (var val in MainViewModel.Instance.SimOperators.SimOperatorsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }

                        foreach (var val in MainViewModel.Instance.DialerCampaigns.DialerCampaignsForAllTenants.ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) val.Remove.Execute(null); }
                        // The per-tenant notification dictionaries are flattened, so
                        // RemoveNotifications may run several times for one orphaned tenant.
                        foreach (var val in MainViewModel.Instance.NotificationSettings.NotificationsSettingsForAllTenants.Values.SelectMany(x => x.Values).ToList()){ if (!_tenantsById.ContainsKey(val.TenantId)) MainViewModel.Instance.NotificationSettings.RemoveNotifications(val.TenantId); }
                    }
                });
            }
        }


        /// <summary>
        /// The tenants are copied under the lock, and maintenance runs outside it. The inner catch
        /// logs a failing tenant and moves on to the next; the outer catch covers the snapshot.
        /// </summary>
        public void OnTimer10min()
        {
            try
            {
                List<TenantViewModel> myTenants;
                lock (_tenantsById)
                    myTenants = _tenantsById.Values.ToList();

                foreach (var tenant in myTenants)
                {
                    try
                    {
                        tenant.OnTimer10M();
                    }
                    catch (Exception exc) { Logs.OnException(exc, tenant, "tenant maintenance procedure", true); }
                }
            }
            catch (Exception exc) { Logs.OnException(exc, null, null, true); }
        }

        /// <summary>
        /// Counts one-second GUI ticks; every 600th tick (600 s) runs the GUI-thread maintenance of
        /// each tenant while holding the lock.
        /// </summary>
        private int _cguitimer = 0;
        public void OnTimer1S_guithread()
        {
            try
            {
                _cguitimer++;

                if (_cguitimer%600 == 0) //once per 10 minutes
                {
                    lock (_tenantsById)
                        foreach (var tenant in _tenantsById.Values)
                            tenant.OnTimer10m_guithread();
                }
            }
            catch (Exception exc) { Logs.OnException(exc, null, null, true); }
        }

        /// <summary>
        /// Passes state loading to every tenant, admin included, under the lock.
        /// </summary>
        public void LoadState()
        {
            lock (_tenantsById)
                foreach (var tenant in _tenantsById.Values)
                    tenant.LoadState();
        }
    }
}
