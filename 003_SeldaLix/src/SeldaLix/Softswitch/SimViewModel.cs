using System;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A SIM card of a GSM gateway, keyed by ICCID: its operator, limits, where it was last detected and
    /// its call state (SimState). Stored in the settings file as &lt;sims&gt;&lt;sim ...&gt;&lt;s .../&gt;&lt;/sim&gt;.
    /// </summary>
    public class SimViewModel : IDataElementForHtmlTable
    {
        public string ICCID { get; set; }
        public string TenantId { get; set; }
        public bool _enabled = true;
        public bool _blocked;
        public string _operatorId;
        public string _imsi;
        public string _msisdn;
        public DateTime? _enabledUntil;
        public int? _maxCallsPerDayPerSim;
        public int? _maxConnectedMinutesPerSim;
        public int? _minTimeBetweenCallsS;
        public string _balanceHtml;
        public string LastGatewayIdWhereSimWasDetected { get; set; }
        public SimState State { get; private set; } = new SimState();

        /// <summary>
        /// The gateway channel where the SIM is now; null when it is offline.
        /// </summary>
        public GatewayChannel CurrentChannel { get; set; }

        public string GatewayIdForSorting => CurrentChannel?.Gateway.GatewayId ?? LastGatewayIdWhereSimWasDetected ?? "";
        public int ChannelForSorting => CurrentChannel?.Id ?? int.MaxValue;

        public SimOperatorViewModel Operator => MainViewModel.Instance.SimOperators.GetOrCreateSimOperator(_operatorId, TenantId);

        public override string ToString() => ICCID;

        void OnChanged()
        {
            MainViewModel.Instance.Sims.OnSimChanged(this);
        }

        public bool Enabled { get { return _enabled; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabled = value; OnChanged(); } }
        public bool Blocked { get { return _blocked; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _blocked = value; if (!value) State.ResetMarkAsBlockedCounters(); OnChanged(); } }
        public string OperatorId { get { return _operatorId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _operatorId = value; OnChanged(); } }
        public string IMSI { get { return _imsi; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _imsi = value; OnChanged(); } }
        public string MSISDN { get { return _msisdn; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _msisdn = value; OnChanged(); } }
        public DateTime? EnabledUntil { get { return _enabledUntil; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _enabledUntil = value; OnChanged(); } }
        public int? MaxCallsPerDayPerSim { get { return _maxCallsPerDayPerSim; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxCallsPerDayPerSim = value; OnChanged(); } }
        public int? MaxConnectedMinutesPerSim { get { return _maxConnectedMinutesPerSim; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxConnectedMinutesPerSim = value; OnChanged(); } }
        public int? MinTimeBetweenCallsS { get { return _minTimeBetweenCallsS; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _minTimeBetweenCallsS = value; OnChanged(); } }

        public int ActualNumberOfCallsToday => State.ActualNumberOfCallsToday;
        public string TotalConnectedDuration => State.BilledDurationM.ToString("0.0", StaticObjects.CultureInfoEnUs) + " min";
        public string BalanceHtml => _balanceHtml ?? "";

        /// <summary>
        /// Balance (USSD) and MSISDN requests go to the SIM's gateway over the GoIP remote control connection.
        /// </summary>
        public ICommand RequestBalance => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            throw new NotImplementedException("USSD requests need the GoIP gateway connection (GoipRemoteControlServer), a later issue");
        });
        public ICommand RequestMsisdn => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            throw new NotImplementedException("USSD requests need the GoIP gateway connection (GoipRemoteControlServer), a later issue");
        });

        /// <summary>
        /// Called by SimState when the calls of the SIM look blocked by the operator.
        /// </summary>
        public void MarkAsBlocked()
        {
            if (_blocked) return;
            _blocked = true;
            Logs.WriteToLog(LogModule.sim, this, LogLevel.Warning, "SIM {0} is marked as blocked", ICCID);
            StaticObjects.InvokeSaveSettingsModule(MainViewModel.Instance.Sims);
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            MainViewModel.Instance.Sims.SimsForAllTenants.Remove(ICCID);
            OnChanged();
        });

        public XElement ToXml()
        {
            return new XElement("sim",
                new XAttribute("iccid", ICCID ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("enabled", _enabled),
                new XAttribute("blocked", _blocked),
                string.IsNullOrEmpty(_operatorId) ? null : new XAttribute("operatorId", _operatorId),
                string.IsNullOrEmpty(_imsi) ? null : new XAttribute("imsi", _imsi),
                string.IsNullOrEmpty(_msisdn) ? null : new XAttribute("msisdn", _msisdn),
                string.IsNullOrEmpty(LastGatewayIdWhereSimWasDetected) ? null : new XAttribute("lastGatewayId", LastGatewayIdWhereSimWasDetected),
                _enabledUntil.ToXAttribute("enabledUntil"),
                _maxCallsPerDayPerSim.ToXAttribute("maxCallsPerDay"),
                _maxConnectedMinutesPerSim.ToXAttribute("maxConnectedMinutes"),
                _minTimeBetweenCallsS.ToXAttribute("minTimeBetweenCallsS"),
                State.ToXml());
        }

        public static SimViewModel FromXml(XElement e)
        {
            return new SimViewModel
            {
                ICCID = (string)e.Attribute("iccid"),
                TenantId = (string)e.Attribute("tenantId") ?? "",
                _enabled = XmlHelper.ToBooleanDefaultTrue(e.Attribute("enabled")),
                _blocked = XmlHelper.ToBooleanDefaultFalse(e.Attribute("blocked")),
                _operatorId = (string)e.Attribute("operatorId"),
                _imsi = (string)e.Attribute("imsi"),
                _msisdn = (string)e.Attribute("msisdn"),
                LastGatewayIdWhereSimWasDetected = (string)e.Attribute("lastGatewayId"),
                _enabledUntil = XmlHelper.ToDateTimeNullable(e.Attribute("enabledUntil")),
                _maxCallsPerDayPerSim = XmlHelper.ToInt32Nullable(e.Attribute("maxCallsPerDay")),
                _maxConnectedMinutesPerSim = XmlHelper.ToInt32Nullable(e.Attribute("maxConnectedMinutes")),
                _minTimeBetweenCallsS = XmlHelper.ToInt32Nullable(e.Attribute("minTimeBetweenCallsS")),
                State = SimState.FromXml(e.Element("s")),
            };
        }

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>ICCID</th><th>Gateway</th><th>Channel</th><th>Operator</th><th>Enabled</th><th>Blocked</th><th>Calls today</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr><td>{0}</td><td>{2}</td><td>{3}</td><td>{4}</td><td><s3CheckBox value='Enabled' /></td><td><s3CheckBox value='Blocked' /></td><td>{5}</td><td><a href='/SimDetails.html?iccid={1}'>details...</a></td></tr>",
            HttpUtility.HtmlEncode(ICCID), HttpUtility.UrlEncode(ICCID), HttpUtility.HtmlEncode(GatewayIdForSorting), CurrentChannel?.Id.ToString() ?? "offline",
            HttpUtility.HtmlEncode(_operatorId), ActualNumberOfCallsToday);
        string IDataElementForHtmlTable.Id => ICCID;
    }
}
