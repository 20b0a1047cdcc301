/*
 * Keeps an in-memory registry of SIMs keyed by ICCID for every tenant, plus a list of SIM events.
 * It exposes per-request views filtered to the current web thread's tenant and, when an employee
 * with a gateway allow-list is logged in, to those gateways. Bulk commands change the enable or
 * block flags or remove offline SIMs, then call OnSimsChanged, which asserts web API write access
 * and requests a settings save. The registry is read from and written to a "sims" element of the
 * settings XML through ISettingsModule. A once-per-second timer hook removes SIMs whose last call
 * ended longer ago than their operator's retention period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.WebServer;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
    public class SimsViewModel : ISettingsModule
    {
        // gateway ids for filters:
        public const string GatewayIdsForFilter_anyGateway = "[all gateways]";
        /// <summary>
        /// Second pseudo gateway id, listed right after the all-gateways one in
        /// GatewayIdsForFilter.
        /// </summary>
        const string GatewayIdsForFilter_offlineSims = "[offline sims]";

        public Dictionary<string, SimViewModel> SimsForAllTenants => _simsForAllTenants;
        /// <summary>
        /// Holds SIMs of all tenants; the key is the ICCID, so one ICCID can be present only once
        /// across tenants.
        /// </summary>
        readonly Dictionary<string, SimViewModel> _simsForAllTenants = new Dictionary<string, SimViewModel>();

        public IEnumerable<SimViewModel> Sims
        {
            get
            {
                // Only SIMs whose TenantId equals this id are returned; a null allow-list below
                // means the employee sees every gateway.
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                IEnumerable<SimViewModel> q = _simsForAllTenants.Values.Where(x => x.TenantId == tId);
                if (WebThreadContext.CurrentEmployee != null)
                {
                    var gwIds = WebThreadContext.CurrentEmployee.AllowedGatewayIdsHS;
                    if (gwIds != null)
                        q = q.Where(x => gwIds.Contains(x.LastGatewayIdWhereSimWasDetected));
                }
                // Ordered by gateway, then channel, then ICCID, the same order SimsFiltered uses.
                return q.OrderBy(x => x.GatewayIdForSorting).ThenBy(x => x.ChannelForSorting).ThenBy(x => x.ICCID);
            }
        }
        public IEnumerable<SimViewModel> SimsFiltered
        {
            get
            {
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

                var u = WebThreadContext.WebUserCommonFields;

                IEnumerable<SimViewModel> q = _simsForAllTenants.Values.Where(x => x.TenantId == tId);
                if (WebThreadContext.CurrentEmployee != null)
                {
                    var gwIds = WebThreadContext.CurrentEmployee.AllowedGatewayIdsHS;
                    if (gwIds != null)
                        q = q.Where(x => gwIds.Contains(x.LastGatewayIdWhereSimWasDetected));
                }

                // The all-gateways value actually selects SIMs that currently sit on a channel,
                // and the offline value selects those with none; any other value, including an id
                // of a gateway that no longer exists, is matched against GatewayIdForSorting.
                switch (u.Sims_FilterGatewayId)
                {
                    case GatewayIdsForFilter_anyGateway:
                        q = q.Where(x => x.CurrentChannel != null);
                        break;
                    case GatewayIdsForFilter_offlineSims:
                        q = q.Where(x => x.CurrentChannel == null);
                        break;
                    default:
                        q = q.Where(x => x.GatewayIdForSorting == u.Sims_FilterGatewayId);
                        break;
                }

                return q.OrderBy(x => x.GatewayIdForSorting).ThenBy(x => x.ChannelForSorting).ThenBy(x => x.ICCID);
            }
        }
        /// <summary>
        /// Built lazily on every enumeration: the two pseudo ids first, then each gateway id in the
        /// order the gateways list gives.
        /// </summary>
        public IEnumerable<string> GatewayIdsForFilter
        {
            get
            {
                yield return GatewayIdsForFilter_anyGateway;
                yield return GatewayIdsForFilter_offlineSims;

                foreach (GatewayViewModel gw in MainViewModel.Instance.Gateways.Gateways)
                    yield return gw.GatewayId;
            }
        }
        /// <summary>
        /// Looks in all tenants, not only the current one; returns null when the ICCID is unknown.
        /// </summary>
        public SimViewModel Find(string iccid)
        {
            SimViewModel x;
            if (_simsForAllTenants.TryGetValue(iccid, out x))
                return x;
            return null;
        }

        /// <summary>
        /// Union keeps the sorted order of Sims, drops duplicate ICCIDs and appends the empty
        /// string once at the end unless an ICCID is already empty.
        /// </summary>
        public IEnumerable<string> SimIccidsWithEmpty => Sims.Select(x => x.ICCID).Union(new string[] { "" });


        public SimsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }
        /// <summary>
        /// Writes the _enabled field of each filtered SIM directly, then triggers one save through
        /// OnSimsChanged; ToList fixes the set before the loop.
        /// </summary>
        public ICommand EnableAll => new DelegateCommand(() =>
        {
            foreach (SimViewModel sim in SimsFiltered.ToList())
                sim._enabled = true;
            OnSimsChanged();
        });
        public ICommand DisableAll => new DelegateCommand(() =>
        {
            foreach (SimViewModel sim in SimsFiltered.ToList())
                sim._enabled = false;
            OnSimsChanged();
        });
        public ICommand MarkAllAsBlocked => new DelegateCommand(() =>
        {
            foreach (SimViewModel sim in SimsFiltered.ToList())
                sim._blocked = true;
            OnSimsChanged();
        });
        public ICommand MarkAllAsUnblocked => new DelegateCommand(() =>
        {
            foreach (SimViewModel sim in SimsFiltered.ToList())
                sim._blocked = false;
            OnSimsChanged();
        });
        public ICommand DeleteOfflineSims => new DelegateCommand(() =>
        {
            // Sims gives the tenant's SIMs on the employee's gateways; the offline state is checked
            // here, not the current gateway filter. The snapshot lets entries be removed while iterating.
            foreach (SimViewModel sim in Sims.Where(x => x.CurrentChannel == null).ToList())
                MainViewModel.Instance.Sims.SimsForAllTenants.Remove(sim.ICCID);

            OnSimsChanged();
        });


        /// <summary>
        /// A missing "sims" element leaves the registry as it is; if two elements share an ICCID,
        /// the first one loaded is kept.
        /// </summary>
        void ISettingsModule.Load(XDocument settings)
        {
            XElement xSims = settings.Root.Element("sims");
            if (xSims != null)
                foreach (XElement xSim in xSims.Elements("sim"))
                {
                    SimViewModel s = SimViewModel.FromXml(xSim);
                    if (!_simsForAllTenants.ContainsKey(s.ICCID))
                        _simsForAllTenants.Add(s.ICCID, s);
                }
        }
        /// <summary>
        /// Builds a fresh element from every SIM of every tenant, removes the old one with its
        /// following whitespace, and appends the new one at the end of the root.
        /// </summary>
        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            XElement xSims = new XElement("sims");

            foreach (SimViewModel sim in _simsForAllTenants.Values)
            {
                xSims.Add(sim.ToXml());
            }

            XElement xSims1 = settings.Root.Element("sims");
            if (xSims1 != null)
                XmlHelper.RemoveWithNextWhitespace(xSims1);

            settings.Root.Add(xSims);
        }

        /// <summary>
        /// Polled by RandomWait so that waiting threads stop once disposal begins.
        /// </summary>
        public bool StartedDisposing { get; private set; }

        public void Dispose()
        {
            StartedDisposing = true;
        }


        /// <summary>
        /// Waits a random time between fromS and toS seconds; for example 2 and 5 with NextDouble
        /// 0.5 give 1000 * (2 + 0.5 * 3) = 3500 ms. Sleeping in 100 ms steps rounds the wait up to
        /// the next step.
        /// </summary>
        public void RandomWait(double fromS, double toS)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            double t = 1000 * (fromS + new Random().NextDouble() * (toS - fromS));

            do
            {
                System.Threading.Thread.Sleep(100);

                if (sw.Elapsed.TotalMilliseconds > t)
                    return;

            } while (!MainViewModel.Instance.Sims.StartedDisposing);

            // Reached only when the Sims instance of MainViewModel started disposing before the
            // time ran out, so callers must expect this exception.
            throw new ObjectDisposedException("SIMs object is disposed");
        }


        /// <summary>
        /// Does the same as OnSimsChanged: the write-access assertion runs before the save request.
        /// </summary>
        public void OnSimChanged(SimViewModel sim)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }
        public void OnSimsChanged()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }


        const double CleanOldSimsIntervalM = 60;
        /// <summary>
        /// Set at construction, so the first cleanup runs about 60 minutes after this object is
        /// created.
        /// </summary>
        DateTime _lastTimeCleanedOldSimsUtc = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;

        public void OnTimer1S()
        {
            try
            {
                if ((MainViewModel.Instance.DateTimeUtcNowNonInterrupted - _lastTimeCleanedOldSimsUtc).TotalMinutes > CleanOldSimsIntervalM)
                {
                    bool simsRemoved = false;
                    // Stamped before the loop so that a slow cleanup cannot be started again by
                    // the next tick.
                    _lastTimeCleanedOldSimsUtc = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;//before cleaning, to prevent a new call if it takes more than 1 minute
                    DateTime n = MainViewModel.Instance.DateTimeNowNonInterrupted;
                    // The snapshot lets entries be removed while iterating. SIMs that never had a
                    // call destroyed are kept.
                    foreach (SimViewModel sim in _simsForAllTenants.Values.ToList())
                    {
                        if (sim.State.LastCallDestroyedTime != null)
                        {
                            // Example: with KeepUnusedSimsInDatabaseForXDays = 30 and a last call
                            // that ended 31 days before n, the SIM is removed.
                            if (sim.State.LastCallDestroyedTime.Value.AddDays(sim.Operator.KeepUnusedSimsInDatabaseForXDays) < n)
                            {
                                _simsForAllTenants.Remove(sim.ICCID);
                                simsRemoved = true;
                            }
                        }
                    }
                    if (simsRemoved)
                        OnSimsChanged();
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failing cleanup does not propagate out of the timer
                // tick.
                Logs.OnException(ex, null, null, true);
            }
        }


        public LinkedList<SimEvent> SimEventsForAllTenants => _simEventsForAllTenants;
        /// <summary>
        /// Events of all tenants; the SimEvents view filters them by tenant and by the event's own
        /// GatewayId.
        /// </summary>
        readonly LinkedList<SimEvent> _simEventsForAllTenants = new LinkedList<SimEvent>();
        
        public IEnumerable<SimEvent> SimEvents
        {
            get
            {
                string tId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                IEnumerable<SimEvent> q = _simEventsForAllTenants.Where(x => x.TenantId == tId);
                if (WebThreadContext.CurrentEmployee != null)
                {
                    var gwIds = WebThreadContext.CurrentEmployee.AllowedGatewayIdsHS;
                    if (gwIds != null)
                        q = q.Where(x => gwIds.Contains(x.GatewayId));
                }
                return q;
            }
        }
    }
    /// <summary>
    /// One SIM-related event for a gateway channel, shown as a row of an HTML table.
    /// </summary>
    public class SimEvent : IDataElementForHtmlTable
    {
        public const string EventType_ussd = "USSD";

        public string TenantId { get; set; }
        public string ICCID { get; set; }
        public string EventType { get; set; }
        public string GatewayId { get; set; }
        public int ChannelId { get; set; }
        public DateTime Time { get; set; }
        public string TimeStr
        {
            get
            {
                TimeSpan h = MainViewModel.Instance.DateTimeNowNonInterrupted - Time;
                // Appends the age as hours:minutes; an event 26 h 7 min old gives "(-26:07)".
                return $"{ClientSideBindingProcedures.GetTextValueForHtmlRendering(Time, null)} (-{(int)h.TotalHours}:{h.Minutes.ToString("D2")})";
            }
        }
        public string P1 { get; set; }
        public string P2 { get; set; }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Time</th><th>Type</th><th>Gateway:Ch</th><th>SIM ICCID</th><th>P1</th><th>P2</th></tr>";
        /// <summary>
        /// The s3Text placeholders name properties of this object; the ICCID is URL-encoded in the
        /// link and HTML-encoded in the visible text.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => $"<tr><td><s3Text value='TimeStr' /></td><td><s3Text value='EventType' /></td><td><s3Text value='GatewayId' />:<s3Text value='ChannelId' /></td><td><a href='/SimDetails.html?iccid={System.Web.HttpUtility.UrlEncode(ICCID)}'>{System.Web.HttpUtility.HtmlEncode(ICCID)}</a></td><td><s3Text value='P1' /></td><td><s3Text value='P2' /></td></tr>";
        /// <summary>
        /// Events of the same SIM share this Id because it is the ICCID.
        /// </summary>
        string IDataElementForHtmlTable.Id => ICCID;
    }
}
