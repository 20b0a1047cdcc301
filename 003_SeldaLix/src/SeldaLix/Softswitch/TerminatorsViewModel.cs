/*
 * Keeps one list of terminators for every tenant and gives the web UI filtered, sorted views of
 * it, using that list as the lock object for readers, the one-second timer, loading and additions.
 * Views go through TerminatorsCommon, which narrows the list by the current request's tenant,
 * originator and employee permissions. The sorted getters also set the static
 * TerminatorViewModel.DisplayModeIsStatus flag before returning. As an ISettingsModule it loads
 * terminators from the "terminators" XML element, writes them back by replacing that element, and
 * can be cleared and reapplied through an OSS/BSS update. Edits call OnTerminatorEdited, which
 * asks StaticObjects to save this module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;

namespace SeldaLix.Softswitch
{
    public class TerminatorsViewModel : BaseNotify, ISettingsModule
    {
        /// <summary>
        /// Passed to each terminator created here or loaded from XML.
        /// </summary>
        private readonly SoftswitchKernel _ssk;

        /// <summary>
        /// Every tenant's terminators share this one list, which is also the lock object used by
        /// most members here.
        /// </summary>
        public readonly List<TerminatorViewModel> TerminatorsForAllTenants = new List<TerminatorViewModel>();

        public TerminatorViewModel GetById(string id, string tenantId)
        {
            lock (this.TerminatorsForAllTenants)
            {
                return this.TerminatorsForAllTenants.FirstOrDefault(x => x.TerminatorId == id && x.TenantId == tenantId);
            }
        }

        public List<TerminatorViewModel> GetByTenantId(string tenantId)
        {
            lock (this.TerminatorsForAllTenants)
            {
                // ToList copies the matches inside the lock, so the caller gets a snapshot it can
                // enumerate after the lock is released.
                return this.TerminatorsForAllTenants.Where(x => x.TenantId == tenantId).ToList();
            }
        }

        /// <summary>
        /// Returns a deferred query with no lock of its own; callers materialize it with ToList
        /// while holding the list lock.
        /// </summary>
        private IEnumerable<TerminatorViewModel> TerminatorsCommon
        {
            get
            {
                // For the admin this is the empty string, so only terminators whose TenantId is
                // empty match.
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

                var t = this.TerminatorsForAllTenants.Where(x => x.TenantId == tenantId);

                if (WebThreadContext.CurrentOriginator != null)
                {
                    var oId = WebThreadContext.CurrentOriginator.OriginatorId;

                    // When an originator is logged in, it sees only terminators whose supplier id
                    // equals its own originator id.
                    t = t.Where(x => x.OriginatorSupplierId == oId);
                }

                if (WebThreadContext.CurrentEmployee != null)
                {
                    var termIds = WebThreadContext.CurrentEmployee.AllowedTerminatorIdsHS;

                    // A null set means the employee is not restricted; a non-null set filters by
                    // id, so an empty set hides every terminator.
                    if (termIds != null)
                    {
                        t = t.Where(x => termIds.Contains(x.TerminatorId));
                    }
                }

                return t;
            }
        }

        public IEnumerable<TerminatorViewModel> Terminators
        {
            get
            {
                // The static flag is set before the list is built and keeps the value set by
                // whichever of this getter or TerminatorsForStatus ran last.
                TerminatorViewModel.DisplayModeIsStatus = false;
                lock (this.TerminatorsForAllTenants)
                {
                    return this.TerminatorsCommon.OrderBy(x => x.TerminatorId).ToList();
                }

            }
        }

        public IEnumerable<string> TerminatorIds
        {
            get
            {
                if (WebThreadContext.CurrentUserIsAdmin && WebThreadContext.EnableMultitenancy)
                {
                    lock (this.TerminatorsForAllTenants)
                    {
                        // With multitenancy, an admin sees ids from every tenant, de-duplicated
                        // and sorted; Union also drops duplicates, so an empty id already present
                        // is not added twice.
                        return this.TerminatorsForAllTenants.Select(x => x.TerminatorId).Distinct().OrderBy(x => x).Union(new[] { "" }).ToList();
                    }
                }
                // This branch reads Terminators, which also sets DisplayModeIsStatus to false.
                return this.Terminators.Select(x => x.TerminatorId).Union(new[] { "" });
            }
        }

        public IEnumerable<TerminatorViewModel> TerminatorsForStatus
        {
            get
            {
                TerminatorViewModel.DisplayModeIsStatus = true;
                lock (this.TerminatorsForAllTenants)
                {
                    // Busiest first: connected channels, then all current channels, then recent
                    // calls, with id as the tiebreak; two terminators with 3 connected channels
                    // each are ordered by their current channel counts.
                    return this.TerminatorsCommon.OrderByDescending(x => x.CurrentConnectedChannelsCount).ThenByDescending(x => x.CurrentChannelsCount).ThenByDescending(x => x.CdrStatisticsForStatus.TotalRecentCallsCount).ThenBy(x => x.TerminatorId).ToList();
                }

            }
        }

        public ICommand ResetCdrStatisticsForStatus => new DelegateCommand(delegate
        {
            // Iterates the status view, so only terminators visible to the current user are reset,
            // and DisplayModeIsStatus becomes true.
            foreach (var terminator in this.TerminatorsForStatus)
            {
                terminator.ResetCdrStatisticsForStatus.Execute(null);
            }
        });

        public TerminatorsViewModel(SoftswitchKernel ssk)
        {
            this._ssk = ssk;
            // Registration lets StaticObjects call Load and Save on this instance.
            StaticObjects.RegisterSettingsModule(this);
        }

        public void OnTimer1S()
        {
            try
            {
                lock (this.TerminatorsForAllTenants)
                {
                    foreach (var terminator in this.TerminatorsForAllTenants)
                    {
                        terminator.OnTimer1S();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from one terminator skips the rest for this tick; it is logged and
                // not rethrown to the timer caller.
                Logs.OnException(ex, null, null, true);
            }
        }

        void ISettingsModule.Load(XDocument settings)
        {
            // A missing element leaves the list unchanged; found terminators are appended without
            // clearing the list first.
            var e = settings.Root.Element("terminators");

            if (e != null)
            {
                lock (this.TerminatorsForAllTenants)
                {
                    foreach (var configTerminator in e.Elements("terminator"))
                    {
                        var terminator = TerminatorViewModel.FromXml(this, this._ssk, configTerminator);
                        this.TerminatorsForAllTenants.Add(terminator);
                    }
                }
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            var x = new XElement("terminators");

            foreach (var terminator in this.TerminatorsForAllTenants)
            {
                x.Add(terminator.ToXml());
            }

            var old = settings.Root.Element("terminators");
            if (old != null)
            {
                // The old element and its following whitespace are removed and the new element is
                // added at the end of the root, so this section moves to the end of the document
                // on each save.
                XmlHelper.RemoveWithNextWhitespace(old);
            }

            settings.Root.Add(x);
        }

        public bool UpdateFromOssBss(XElement root)
        {
            // The callback passed to OssBssUpdate.Apply clears every tenant's terminators under
            // the list lock.
            return OssBssUpdate.Apply(this, root, "terminators", () => { lock (this.TerminatorsForAllTenants) this.TerminatorsForAllTenants.Clear(); });
        }

        /// <summary>
        /// Saving covers the whole module no matter which terminator is passed.
        /// </summary>
        public void OnTerminatorEdited(TerminatorViewModel terminator = null)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        public void OnTerminatorsEdited(params TerminatorViewModel[] terminators)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        private bool TerminatorExists(string id)
        {
            var tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

            // Only the current tenant's ids are checked, so the same id may exist once in each
            // tenant.
            return this.TerminatorsForAllTenants.Any(x => x.TenantId == tId && x.TerminatorId == id);
        }

        public TerminatorViewModel NewTerminator => WebThreadContext.WebUserCommonFields.NewTerminator;

        public ICommand AddNewTerminator => new DelegateCommand(delegate
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            var id = this.NewTerminator.TerminatorId;
            {
                WebThreadContext.AssertValidId(id);

                if (this.TerminatorExists(id))
                {
                    throw new ArgumentException("terminator ID must be unique");
                }
            }

            // The new terminator starts enabled and belongs to the current tenant; its id, IP
            // address and channel limit come from the per-user form object.
            var newTerminator = new TerminatorViewModel(this._ssk, this)
            {
                TerminatorId = id,
                _ipAddress = this.NewTerminator.IpAddress,
                _maxChannelsCount = this.NewTerminator.MaxChannelsCount,
                _enabled = true,
                TenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin,
            };

            lock (this.TerminatorsForAllTenants)
            {
                this.TerminatorsForAllTenants.Add(newTerminator);
            }
            this.OnTerminatorEdited(newTerminator);

            MainViewModel.Instance.DIDs.ResetAuthenticationCache();

            // Clears the per-user form fields so the next add starts blank; MaxChannelsCount is
            // left as it was.
            this.NewTerminator.TerminatorId = "";
            this.NewTerminator.IpAddress = "";

            // The id is URL-encoded into the redirect header, which points at the new terminator's
            // details page.
            WebThreadContext.CurrentResponse.AddHeader("S3-Redirect", "/TerminatorDetails.html?terminatorId=" + System.Web.HttpUtility.UrlEncode(id));
        });

        /// <summary>
        /// Searches all tenants but only terminators with dynamic IP addresses; the first match in
        /// list order wins.
        /// </summary>
        public TerminatorViewModel TryGetTerminatorByUasAuthUser(string user) => this.TerminatorsForAllTenants.FirstOrDefault(x => x.IpAddressIsDynamic && x.AuthUser == user);
    }
}
