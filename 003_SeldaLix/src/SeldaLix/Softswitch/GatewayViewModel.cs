using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A GSM (GoIP) gateway of the SIM management: its web UI access, vendor, location, the ID it uses to
    /// connect to the remote control server (RcsId) and its channels. Stored under &lt;gateways&gt;&lt;gateway .../&gt;.
    /// </summary>
    public class GatewayViewModel : IDataElementForHtmlTable, IDisposable
    {
        readonly GatewaysViewModel _gateways;
        public string GatewayId { get; set; }
        public string TenantId { get; set; }
        public string _directWebUiUrl;
        public string _webUiAuthUser;
        public string _webUiAuthPassword;
        public string _vendor;
        public string _locationId;
        public string _rcsId;
        public int _channelsCount = 1;
        public string SipAuthPasswordForRegisters { get; set; }
        public string _sipAuthUserPrefix;

        /// <summary>
        /// The SIP user names that the gateway's channels register with start with this prefix (default: the
        /// gateway ID and "_").
        /// </summary>
        public string SipAuthUserPrefix
        {
            get { return string.IsNullOrEmpty(_sipAuthUserPrefix) ? GatewayId + "_" : _sipAuthUserPrefix; }
            set { WebThreadContext.AssertWriteAccessForWebAPI(); _sipAuthUserPrefix = value; OnEdited(); }
        }

        /// <summary>
        /// The HTTP channel through the gateway's remote control connection; null until the gateway connects.
        /// </summary>
        public GoipRemoteControlServer.HttpChannel GoipHttpChannel { get; set; }

        public GatewayViewModel(string gatewayId, GatewaysViewModel gateways)
        {
            GatewayId = gatewayId;
            _gateways = gateways;
        }

        public override string ToString() => GatewayId;

        void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _gateways?.OnGatewayEdited(this);
        }

        public string DirectWebUiUrl { get { return _directWebUiUrl; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _directWebUiUrl = value; OnEdited(); } }
        public string WebUiAuthUser { get { return _webUiAuthUser; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _webUiAuthUser = value; OnEdited(); } }
        public string WebUiAuthPassword { get { return _webUiAuthPassword; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _webUiAuthPassword = value; OnEdited(); } }
        public string Vendor { get { return _vendor; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _vendor = value; OnEdited(); } }
        public string LocationId { get { return _locationId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _locationId = value; OnEdited(); } }
        public string RcsId { get { return _rcsId; } }
        public IEnumerable<string> Vendors => new[] { "GoIP/Dbltek" };

        public int ChannelsCount
        {
            get { return _channelsCount; }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (value < 1) value = 1;
                _channelsCount = value;
                _channels = null;
                OnEdited();
            }
        }

        List<GatewayChannel> _channels;
        public List<GatewayChannel> Channels
        {
            get
            {
                if (_channels == null)
                    _channels = Enumerable.Range(1, _channelsCount).Select(i => new GatewayChannel(this, i)).ToList();
                return _channels;
            }
        }

        /// <summary>
        /// The tenant of the gateway; null when it is not found.
        /// </summary>
        public TenantViewModel TenantNullable => MainViewModel.Instance.Tenants.GetTenantById(TenantId ?? "", true);

        /// <summary>
        /// One step of the SIM management of this gateway (called every second for the gateways in random
        /// order); returns true when it did a request to the gateway, so that no other gateway is served in
        /// this second. The requests go over the GoIP remote control connection: without one there is nothing to do.
        /// </summary>
        public bool OnTimer1S_SimManagementMainTimerProcedure()
        {
            var channel = GoipHttpChannel;
            if (channel == null || _simManagementRunning)
                return false;
            DateTime now = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;
            bool statusIsDue = _lastStatusRequestUtc == null || (now - _lastStatusRequestUtc.Value).TotalSeconds >= channel.RemoteControlServer.PingAndReceiveSmsPeriodS;
            var sims = MainViewModel.Instance.Sims.SimsForAllTenants.Values.Where(x => x.CurrentChannel != null && x.CurrentChannel.Gateway == this).ToList();
            var balanceDue = sims.Where(x => x.AutomaticBalanceRequestIsDue(now)).ToList();
            var msisdnDue = sims.Where(x => string.IsNullOrEmpty(x._msisdn) && x.Operator.AutomaticallyRequestMsisdn && x.UssdIsAllowed(now)).ToList();
            if (!statusIsDue && balanceDue.Count == 0 && msisdnDue.Count == 0)
                return false;
            string description = "SIM management of gateway " + GatewayId;
            if (!GatewaysViewModel.OnStartedSimManagementThread(description))
                return false;
            _simManagementRunning = true;
            if (statusIsDue)
                _lastStatusRequestUtc = now;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (statusIsDue)
                        RequestStatus(channel);
                    // one SIM at a time unless the operator asks for batches
                    foreach (var sim in balanceDue.Take(balanceDue.Any(x => x.Operator.AutomaticallyRequestBalance_RequestForAllSimsInGateway) ? balanceDue.Count : 1))
                        sim.RequestBalanceNow();
                    foreach (var sim in msisdnDue.Take(msisdnDue.Any(x => x.Operator.AutomaticallyRequestMsisdn_RequestForAllSimsInGateway) ? msisdnDue.Count : 1))
                        sim.RequestMsisdnNow();
                }
                catch (Exception ex)
                {
                    Logs.WriteToLog(LogModule.sim, this, LogLevel.Warning, "SIM management request to gateway {0} failed: {1}", GatewayId, ex.Message);
                }
                finally
                {
                    _simManagementRunning = false;
                    GatewaysViewModel.OnStoppedSimManagementThread(description);
                }
            });
            return true;
        }

        volatile bool _simManagementRunning;
        DateTime? _lastStatusRequestUtc;

        /// <summary>
        /// Asks the gateway for its channels' state (status.xml: l{channel}_gsm_sim Y/N, l{channel}_sim_iccid,
        /// l{channel}_sim_imsi, l{channel}_gsm_cur_oper) and puts the SIMs it reports in their channels: a SIM seen
        /// for the first time is added (enabled as its operator says for new SIMs), a SIM no longer there goes offline.
        /// </summary>
        void RequestStatus(GoipRemoteControlServer.HttpChannel channel)
        {
            var status = XElement.Parse(channel.RequestGateway_Get("/default/en_US/status.xml", _webUiAuthUser, _webUiAuthPassword));
            var simsModule = MainViewModel.Instance.Sims;
            bool added = false;
            var present = new HashSet<SimViewModel>();
            foreach (var ch in Channels)
            {
                string iccid = (string)status.Element("l" + ch.Id + "_sim_iccid");
                if ((string)status.Element("l" + ch.Id + "_gsm_sim") != "Y" || string.IsNullOrEmpty(iccid))
                    continue;
                SimViewModel sim;
                lock (simsModule.SimsForAllTenants)
                {
                    if (!simsModule.SimsForAllTenants.TryGetValue(iccid, out sim))
                    {
                        sim = new SimViewModel { ICCID = iccid, TenantId = TenantId ?? "", _operatorId = (string)status.Element("l" + ch.Id + "_gsm_cur_oper") };
                        sim._enabled = sim.Operator.DefaultEnabledValueForNewSims;
                        simsModule.SimsForAllTenants.Add(iccid, sim);
                        added = true;
                        Logs.WriteToLog(LogModule.sim, this, LogLevel.Info, "new SIM {0} in {1}", iccid, ch);
                    }
                }
                string imsi = (string)status.Element("l" + ch.Id + "_sim_imsi");
                if (!string.IsNullOrEmpty(imsi))
                    sim._imsi = imsi;
                sim.CurrentChannel = ch;
                sim.LastGatewayIdWhereSimWasDetected = GatewayId;
                present.Add(sim);
            }
            foreach (var sim in simsModule.SimsForAllTenants.Values.ToList())
                if (sim.CurrentChannel != null && sim.CurrentChannel.Gateway == this && !present.Contains(sim))
                    sim.CurrentChannel = null;
            if (added)
                StaticObjects.InvokeSaveSettingsModule(simsModule);
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _gateways.GatewaysForAllTenants.Remove(this);
            _gateways.OnGatewayEdited(this);
            Dispose();
        });

        public void Dispose()
        {
            GoipHttpChannel = null;
        }

        public XElement ToXml()
        {
            return new XElement("gateway",
                new XAttribute("id", GatewayId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("directWebUiUrl", _directWebUiUrl ?? ""),
                new XAttribute("webUiAuthUser", _webUiAuthUser ?? ""),
                new XAttribute("webUiAuthPassword", StaticObjects.EncryptDemoEventMessage(_webUiAuthPassword ?? "")),
                new XAttribute("vendor", _vendor ?? ""),
                new XAttribute("locationId", _locationId ?? ""),
                new XAttribute("rcsId", _rcsId ?? ""),
                new XAttribute("channelsCount", _channelsCount),
                string.IsNullOrEmpty(_sipAuthUserPrefix) ? null : new XAttribute("sipAuthUserPrefix", _sipAuthUserPrefix),
                new XAttribute("sipAuthPasswordForRegisters", StaticObjects.EncryptDemoEventMessage(SipAuthPasswordForRegisters ?? "")));
        }

        public static GatewayViewModel FromXml(GatewaysViewModel gateways, XElement e)
        {
            return new GatewayViewModel((string)e.Attribute("id"), gateways)
            {
                TenantId = (string)e.Attribute("tenantId") ?? "",
                _directWebUiUrl = (string)e.Attribute("directWebUiUrl"),
                _webUiAuthUser = (string)e.Attribute("webUiAuthUser"),
                _webUiAuthPassword = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("webUiAuthPassword") ?? ""),
                _vendor = (string)e.Attribute("vendor"),
                _locationId = (string)e.Attribute("locationId"),
                _rcsId = (string)e.Attribute("rcsId"),
                _channelsCount = XmlHelper.ToInt32Nullable(e.Attribute("channelsCount")) ?? 1,
                _sipAuthUserPrefix = (string)e.Attribute("sipAuthUserPrefix"),
                SipAuthPasswordForRegisters = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("sipAuthPasswordForRegisters") ?? ""),
            };
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th>Vendor</th><th>Location</th><th>Status</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td><a href='/GatewayDetails.html?gatewayId={4}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the gateway?' /></td></tr>",
            HttpUtility.HtmlEncode(GatewayId), HttpUtility.HtmlEncode(_vendor), HttpUtility.HtmlEncode(_locationId), GoipHttpChannel != null ? "connected" : "<span style='color: #777'>not connected</span>", HttpUtility.UrlEncode(GatewayId));
        string IDataElementForHtmlTable.Id => GatewayId;
    }

    /// <summary>
    /// A GSM channel (SIM slot) of a gateway, numbered from 1.
    /// </summary>
    public class GatewayChannel
    {
        public readonly GatewayViewModel Gateway;
        public readonly int Id;
        public GatewayChannel(GatewayViewModel gateway, int id)
        {
            Gateway = gateway;
            Id = id;
        }

        /// <summary>
        /// Where the channel's SIP line registered from (REGISTER contact, the host and port it was sent to).
        /// </summary>
        public string RegisteredContact { get; private set; }
        public string RegisteredAtHost { get; private set; }
        public int RegisteredAtPort { get; private set; }
        public DateTime? RegistrationExpires { get; private set; }
        public bool RegistrationIsNotExpired => RegistrationExpires != null && DateTime.UtcNow < RegistrationExpires.Value;

        public void OnRegistered(string contact, int expires, string lineReqUriHost, int port)
        {
            RegisteredContact = contact;
            RegisteredAtHost = lineReqUriHost;
            RegisteredAtPort = port;
            RegistrationExpires = expires > 0 ? (DateTime?)DateTime.UtcNow.AddSeconds(expires) : null;
        }
        public override string ToString() => Gateway.GatewayId + ":" + Id;
    }

    /// <summary>
    /// A place where gateways are (the gateways name it by LocationId). Stored under &lt;gatewayLocations&gt;.
    /// </summary>
    public class GatewayLocationViewModel : IDataElementForHtmlTable
    {
        readonly GatewayLocationsViewModel _locations;
        public string Id { get; set; }
        public string TenantId { get; set; }

        public GatewayLocationViewModel(GatewayLocationsViewModel locations)
        {
            _locations = locations;
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            if (MainViewModel.Instance.Gateways.GatewaysForAllTenants.Any(x => x.TenantId == TenantId && x.LocationId == Id))
                throw new ApplicationException(string.Format("location '{0}' is used by a gateway", Id));
            lock (_locations.LocationsForAllTenants)
                _locations.LocationsForAllTenants.Remove(this);
            _locations.OnEdited();
        });

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td><s3Button text='delete' command='Remove' refreshTable='true' /></td></tr>", HttpUtility.HtmlEncode(Id));
        string IDataElementForHtmlTable.Id => Id;
    }

    public class GatewayLocationsViewModel : ISettingsModule
    {
        public readonly List<GatewayLocationViewModel> LocationsForAllTenants = new List<GatewayLocationViewModel>();

        public GatewayLocationsViewModel()
        {
            StaticObjects.RegisterSettingsModule(this);
        }

        public IEnumerable<GatewayLocationViewModel> GatewayLocations
        {
            get
            {
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
                lock (LocationsForAllTenants)
                    return LocationsForAllTenants.Where(x => x.TenantId == tenantId).OrderBy(x => x.Id).ToList();
            }
        }

        public IEnumerable<string> GatewayLocationIds => GatewayLocations.Select(x => x.Id);

        public GatewayLocationViewModel NewGatewayLocation => WebThreadContext.WebUserCommonFields.NewGatewayLocation;

        public ICommand AddNewGatewayLocation => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var id = NewGatewayLocation.Id;
            WebThreadContext.AssertValidId(id);
            var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            lock (LocationsForAllTenants)
            {
                if (LocationsForAllTenants.Any(x => x.TenantId == tenantId && x.Id == id))
                    throw new ArgumentException("location ID must be unique");
                LocationsForAllTenants.Add(new GatewayLocationViewModel(this) { Id = id, TenantId = tenantId });
            }
            OnEdited();
            NewGatewayLocation.Id = "";
        });

        internal void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.InvokeSaveSettingsModule(this);
        }

        void ISettingsModule.Load(XDocument settings)
        {
            var e = settings.Root.Element("gatewayLocations");
            if (e == null) return;
            lock (LocationsForAllTenants)
                foreach (var x in e.Elements("location"))
                    LocationsForAllTenants.Add(new GatewayLocationViewModel(this) { Id = (string)x.Attribute("id"), TenantId = (string)x.Attribute("tenantId") ?? "" });
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            if (invokedOnTimer) return;
            var e = new XElement("gatewayLocations");
            lock (LocationsForAllTenants)
                foreach (var x in LocationsForAllTenants)
                    e.Add(new XElement("location", new XAttribute("id", x.Id ?? ""), new XAttribute("tenantId", x.TenantId ?? "")));
            var old = settings.Root.Element("gatewayLocations");
            if (old != null) XmlHelper.RemoveWithNextWhitespace(old);
            settings.Root.Add(e);
        }
    }
}
