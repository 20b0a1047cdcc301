using System;
using System.Linq;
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
            RequestBalanceNow();
        });
        public ICommand RequestMsisdn => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            RequestMsisdnNow();
        });

        DateTime? _lastUssdUtc, _lastBalanceRequestUtc;

        /// <summary>
        /// The operator's minimal time between USSD requests has passed.
        /// </summary>
        public bool UssdIsAllowed(DateTime utcNow) => _lastUssdUtc == null || (utcNow - _lastUssdUtc.Value).TotalSeconds >= Operator.HbsParameters.MinTimeBetweenUssdS;

        /// <summary>
        /// The operator asks for the balance automatically and its interval (or the first request) is due.
        /// </summary>
        public bool AutomaticBalanceRequestIsDue(DateTime utcNow)
        {
            var op = Operator;
            return op.AutomaticallyRequestBalance && UssdIsAllowed(utcNow)
                && (_lastBalanceRequestUtc == null || (utcNow - _lastBalanceRequestUtc.Value).TotalMinutes >= (op.BalanceRequestIntervalM ?? 60));
        }

        /// <summary>
        /// Sends a USSD code from the SIM's channel through its gateway's remote control connection and returns the
        /// reply; the request is a SIM event.
        /// </summary>
        public string SendUssd(string code)
        {
            var channel = CurrentChannel;
            if (channel == null)
                throw new InvalidOperationException("the SIM is offline");
            var gateway = channel.Gateway;
            var http = gateway.GoipHttpChannel;
            if (http == null)
                throw new InvalidOperationException("gateway " + gateway.GatewayId + " is not connected");
            _lastUssdUtc = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;
            string reply = http.RequestGateway_Post("/default/en_US/ussd_info.html", "line=" + channel.Id + "&action=USSD&telnum=" + HttpUtility.UrlEncode(code),
                gateway.WebUiAuthUser, gateway.WebUiAuthPassword).Trim();
            var events = MainViewModel.Instance.Sims.SimEventsForAllTenants;
            lock (events)
            {
                events.AddFirst(new SimEvent { TenantId = TenantId, ICCID = ICCID, EventType = SimEvent.EventType_ussd, GatewayId = gateway.GatewayId, ChannelId = channel.Id,
                    Time = MainViewModel.Instance.DateTimeNowNonInterrupted, P1 = code, P2 = reply });
                while (events.Count > 1000)
                    events.RemoveLast();
            }
            return reply;
        }

        /// <summary>
        /// The part of a USSD reply that the operator's pattern takes: "[digits_N]" is the N-th number in it, anything
        /// else a regular expression; null when it is not found.
        /// </summary>
        static string MatchUssdReply(string reply, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return null;
            var digits = System.Text.RegularExpressions.Regex.Match(pattern, @"^\[digits_(\d+)\]$");
            if (digits.Success)
            {
                var numbers = System.Text.RegularExpressions.Regex.Matches(reply, @"\d+(?:[.,]\d+)?");
                int n = int.Parse(digits.Groups[1].Value);
                return numbers.Count >= n ? numbers[n - 1].Value : null;
            }
            var m = System.Text.RegularExpressions.Regex.Match(reply, pattern);
            return m.Success ? m.Value : null;
        }

        public void RequestBalanceNow()
        {
            var op = Operator;
            string reply = SendUssd(op.BalanceUssd);
            _lastBalanceRequestUtc = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;
            var values = new[] { op.BalanceRegularExpression, op.Balance2RegularExpression, op.Balance3RegularExpression }
                .Select(x => MatchUssdReply(reply, x)).Where(x => x != null).ToList();
            _balanceHtml = values.Count == 0
                ? "<span style='color: #a00'>not found in: " + HttpUtility.HtmlEncode(reply) + "</span>"
                : HttpUtility.HtmlEncode(string.Join(" / ", values)) + " <i>(" + MainViewModel.Instance.DateTimeNowNonInterrupted.ToString("yyyy-MM-dd HH:mm") + ")</i>";
            // the (first) balance against the operator's thresholds: disable the SIM, recharge it with a recharge USSD code
            string number = values.Count == 0 ? null : MatchUssdReply(values[0], "[digits_1]");
            if (number == null || !decimal.TryParse((op.DecimalSeparator ?? ".").Trim() == "," ? number.Replace(",", ".") : number,
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal balance))
                return;
            if (op.BalanceThresholdToDisableSim != null && balance < op.BalanceThresholdToDisableSim.Value && _enabled)
            {
                _enabled = false;
                Logs.WriteToLog(LogModule.sim, this, LogLevel.Warning, "SIM {0} is disabled: balance {1} is below {2}", ICCID, balance, op.BalanceThresholdToDisableSim);
                StaticObjects.InvokeSaveSettingsModule(MainViewModel.Instance.Sims);
            }
            DateTime now = MainViewModel.Instance.DateTimeUtcNowNonInterrupted;
            if (op.BalanceThresholdForAutoRecharging != null && balance < op.BalanceThresholdForAutoRecharging.Value && op.AutoRechargingMethodId == "RC"
                && (_lastAutoRechargeUtc == null || (now - _lastAutoRechargeUtc.Value).TotalSeconds >= op.HbsParameters.MinTimeBetweenAutoRechargeS))
            {
                var code = MainViewModel.Instance.Tenants.GetTenantById(TenantId ?? "", true)?.SimRechargeCodes.TryGetSimRechargeCode(_operatorId);
                if (code == null)
                    return;
                _lastAutoRechargeUtc = now;
                code.MarkAsUsed(ICCID);
                SendUssd(code.Code);
            }
        }

        DateTime? _lastAutoRechargeUtc;

        public void RequestMsisdnNow()
        {
            var op = Operator;
            string msisdn = MatchUssdReply(SendUssd(op.MsisdnUssd), op.MsisdnRegularExpression);
            if (msisdn == null)
                throw new ApplicationException("MSISDN is not found in the USSD reply");
            _msisdn = msisdn;
            StaticObjects.InvokeSaveSettingsModule(MainViewModel.Instance.Sims);
        }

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
