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
    /// A dialer campaign: while enabled, MainViewModel starts its CallXML script (a &lt;call terminatorId&gt;
    /// through a terminator) every IntervalMs, within MaxChannelsCount concurrent calls and up to
    /// MaxCallsToAttempt calls. The caller and called numbers can come from number lists (variables "cli"
    /// and "cld" of the script). Stored under &lt;dialerCampaigns&gt;&lt;dialerCampaign&gt;.
    /// </summary>
    public class DialerCampaignViewModel : IDataElementForHtmlTable
    {
        public const string CallxmlScriptType_Custom = "custom";

        /// <summary>
        /// True for the template of the web form that adds new campaigns: its edits are not saved.
        /// </summary>
        public readonly bool InstanceToAddNewItems;
        public string TenantId { get; set; }
        public string _dialerCampaignId;
        public XElement _callxmlScript;
        public double? _maxCallsPerSecond = 1;
        public int? _maxChannelsCount = 10;
        public int? _maxCallsToAttempt;
        public bool _enabled;
        public string _numberListId_cli;
        public string _numberListId_cld;
        public string _numberSource_cli;
        public string _numberSource_cld;
        public string _pattern_cli;
        public string _pattern_cld;
        public double? _stopIfAsrLessThanThisThresholdPercents;
        public double? _stopIfAcdLessThanThisThresholdSeconds;

        public int ApiSequenceNumber;
        public int CallsCreated { get; set; }
        public DateTime? NextScheduledTimeForCallUtc;

        CdrStatisticsForStatus _cdrStatisticsForStatus = new CdrStatisticsForStatus();
        public CdrStatisticsForStatus CdrStatisticsForStatus => _cdrStatisticsForStatus;

        [ThreadStatic]
        public static bool DisplayModeIsStatus;

        public DialerCampaignViewModel(bool instanceToAddNewItems)
        {
            InstanceToAddNewItems = instanceToAddNewItems;
            if (instanceToAddNewItems)
                InitializeDefaultFieldsForNewDialerCampaign();
            _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate = AsrAcdUpdated10Sec;
        }

        public DialerCampaignViewModel() : this(false)
        {
        }

        public override string ToString() => string.IsNullOrEmpty(TenantId) ? _dialerCampaignId : TenantId + "_" + _dialerCampaignId;

        void OnEdited()
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            if (!InstanceToAddNewItems)
                MainViewModel.Instance.DialerCampaigns.OnDialerCampaignEdited(this);
        }

        #region fields
        public string DialerCampaignId { get { return _dialerCampaignId; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _dialerCampaignId = value; OnEdited(); } }
        public XElement CallxmlScript => _callxmlScript;
        public bool Enabled => _enabled;
        public double? MaxCallsPerSecond { get { return _maxCallsPerSecond; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxCallsPerSecond = value; OnEdited(); } }
        public int? MaxChannelsCount { get { return _maxChannelsCount; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxChannelsCount = value; OnEdited(); } }
        public int? MaxCallsToAttempt { get { return _maxCallsToAttempt; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxCallsToAttempt = value; OnEdited(); } }
        public string NumberListId_cli { get { return _numberListId_cli; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _numberListId_cli = value; OnEdited(); } }
        public string NumberListId_cld { get { return _numberListId_cld; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _numberListId_cld = value; OnEdited(); } }
        public const string NumberSource_NumberList = "number list";
        public const string NumberSource_Pattern = "pattern";
        public IEnumerable<string> NumberSources => new[] { NumberSource_NumberList, NumberSource_Pattern };
        /// <summary>
        /// Where the caller number comes from: "number list" (NumberListId_cli; also when null) or "pattern" (Pattern_cli).
        /// </summary>
        public string NumberSource_cli { get { return _numberSource_cli; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _numberSource_cli = value; OnEdited(); } }
        public string NumberSource_cld { get { return _numberSource_cld; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _numberSource_cld = value; OnEdited(); } }
        /// <summary>
        /// A number pattern: each 'x' becomes a random digit, e.g. "3859xxxxxxx".
        /// </summary>
        public string Pattern_cli { get { return _pattern_cli; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _pattern_cli = value; OnEdited(); } }
        public string Pattern_cld { get { return _pattern_cld; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _pattern_cld = value; OnEdited(); } }
        public double? StopIfAsrLessThanThisThresholdPercents { get { return _stopIfAsrLessThanThisThresholdPercents; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _stopIfAsrLessThanThisThresholdPercents = value; OnEdited(); } }
        public double? StopIfAcdLessThanThisThresholdSeconds { get { return _stopIfAcdLessThanThisThresholdSeconds; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _stopIfAcdLessThanThisThresholdSeconds = value; OnEdited(); } }

        /// <summary>
        /// The terminator of the script's &lt;call&gt; element.
        /// </summary>
        public string TerminatorId
        {
            get { return (string)GetCallElement(false)?.Attribute(SeldaLix.CallXml.CallAction.attr_terminatorId); }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                GetCallElement(true).SetAttributeValue(SeldaLix.CallXml.CallAction.attr_terminatorId, value);
                OnEdited();
            }
        }

        public IEnumerable<string> CallxmlScriptTypes => new[] { CallxmlScriptType_Custom };
        public string CallxmlScriptType => CallxmlScriptType_Custom;

        public string CallxmlScriptType_custom_xml
        {
            get { return _callxmlScript?.ToString(); }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                _callxmlScript = XElement.Parse(value);
                OnEdited();
            }
        }

        /// <summary>
        /// The &lt;call&gt; element of the script; with create set, the script and the element are made when missing.
        /// </summary>
        public XElement GetCallElement(bool create)
        {
            if (_callxmlScript == null)
            {
                if (!create) return null;
                _callxmlScript = new XElement("callxml");
            }
            var call = _callxmlScript.Descendants("call").FirstOrDefault();
            if (call == null && create)
            {
                call = new XElement("call", new XAttribute("value", "$cld;"), new XAttribute("callerid", "$cli;"), new XAttribute("maxringtime", "60s"),
                    new XElement("on", new XAttribute("event", "answer"), new XElement("wait", new XAttribute("value", "30s")), new XElement("exit")));
                _callxmlScript.Add(call);
            }
            return call;
        }

        public void InitializeDefaultFieldsForNewDialerCampaign()
        {
            _dialerCampaignId = "";
            _callxmlScript = null;
            GetCallElement(true);
            _maxCallsPerSecond = 1;
            _maxChannelsCount = 10;
        }
        #endregion

        #region calls
        /// <summary>
        /// Variables of a new call's script: "cli" and "cld" are the next numbers of the campaign's number lists.
        /// </summary>
        public Dictionary<string, string> CallxmlVariables
        {
            get
            {
                var d = new Dictionary<string, string>();
                var cli = GetNumber(_numberSource_cli, _numberListId_cli, _pattern_cli, "cli");
                if (cli != null) d["cli"] = cli;
                var cld = GetNumber(_numberSource_cld, _numberListId_cld, _pattern_cld, "cld");
                if (cld != null) d["cld"] = cld;
                return d;
            }
        }

        [ThreadStatic]
        static Random _random;

        string GetNumber(string source, string numberListId, string pattern, string name)
        {
            if (source == NumberSource_Pattern)
            {
                if (string.IsNullOrEmpty(pattern)) return null;
                var random = _random ?? (_random = new Random());
                return new string(pattern.Select(c => c == 'x' || c == 'X' ? (char)('0' + random.Next(10)) : c).ToArray());
            }
            if (string.IsNullOrEmpty(numberListId)) return null;
            return MainViewModel.Instance.NumberListsManager.ReadLine(TenantId, numberListId, "dialerCampaign " + ToString() + " " + name);
        }

        public double IntervalMs => _maxCallsPerSecond > 0 ? 1000.0 / _maxCallsPerSecond.Value : 1000.0;

        int _currentCallsCount;
        DateTime _currentCallsCountTimeUtc;
        public int CurrentChannelsForWebUI => _currentCallsCount;

        public int GetCurrentCallsCount(SoftswitchKernel ssk, IEnumerable<SipCall> calls)
        {
            List<SipCall> list;
            lock (ssk.SipCalls)
                list = calls.ToList();
            _currentCallsCount = list.Count(x => x.DialerCampaign == this);
            _currentCallsCountTimeUtc = DateTime.UtcNow;
            return _currentCallsCount;
        }

        public bool RecentCurrentCallsInfoNeedsUpdate(DateTime nowUtc) => nowUtc - _currentCallsCountTimeUtc > TimeSpan.FromSeconds(1);

        public bool LimitsAreNotExceeded(SoftswitchKernel ssk, IEnumerable<SipCall> calls)
        {
            int n = GetCurrentCallsCount(ssk, calls);
            return _maxChannelsCount == null || n < _maxChannelsCount.Value;
        }

        public void OnCallEnded(SipCall call, StatusCode releaseCause, TimeSpan? answeredDuration, Dictionary<string, string> variables)
        {
            _cdrStatisticsForStatus.OnCallEnded(releaseCause, answeredDuration, releaseCause == StatusCode.ServiceUnavailable, call.BlockedByFilter, null);
        }

        void AsrAcdUpdated10Sec(float? asr, float? acd)
        {
            if (!_enabled) return;
            if (asr != null && _stopIfAsrLessThanThisThresholdPercents != null && asr.Value < _stopIfAsrLessThanThisThresholdPercents.Value)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Info, "stopping dialer campaign: ASR {0:0.0}% is less than {1}%", asr, _stopIfAsrLessThanThisThresholdPercents);
                Stop();
            }
            else if (acd != null && _stopIfAcdLessThanThisThresholdSeconds != null && acd.Value < _stopIfAcdLessThanThisThresholdSeconds.Value)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Info, "stopping dialer campaign: ACD {0:0.0}s is less than {1}s", acd, _stopIfAcdLessThanThisThresholdSeconds);
                Stop();
            }
        }

        public void Stop()
        {
            if (!_enabled) return;
            _enabled = false;
            if (!InstanceToAddNewItems)
                StaticObjects.InvokeSaveSettingsModule(MainViewModel.Instance.DialerCampaigns);
        }

        /// <summary>
        /// While the campaign is paused its schedule is cleared, so a restart does not make up the missed calls at once.
        /// </summary>
        public void OnTimer1S()
        {
            if (!_enabled)
                NextScheduledTimeForCallUtc = null;
        }

        int _callsCreatedOneMinuteAgo;
        /// <summary>
        /// Watchdog: warns when an enabled campaign created no call during the last minute though its limits allow one.
        /// </summary>
        public void DcWdtThread_TimerOn1m()
        {
            int created = CallsCreated;
            if (_enabled && created == _callsCreatedOneMinuteAgo && (_maxCallsToAttempt == null || created < _maxCallsToAttempt.Value)
                && (_maxChannelsCount == null || _currentCallsCount < _maxChannelsCount.Value))
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Warning, "dialer campaign created no calls during the last minute");
            _callsCreatedOneMinuteAgo = created;
        }
        #endregion

        #region web UI commands
        public string State => _maxCallsToAttempt != null && CallsCreated >= _maxCallsToAttempt.Value ? "completed" : _enabled ? "running" : "paused";
        public string CurrentServerTimeStr => MainViewModel.Instance.DateTimeNowNonInterrupted.ToString("yyyy-MM-dd HH:mm:ss");

        public ICommand StartForWebUI => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            if (_callxmlScript == null) throw new InvalidOperationException("CallXML script is not set");
            _enabled = true;
            OnEdited();
        });

        public ICommand PauseForWebUI => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _enabled = false;
            OnEdited();
        });

        public ICommand ResetCallsCreated => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            CallsCreated = 0;
            ApiSequenceNumber = 0;
        });

        public ICommand CreateSingleCall => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            MainViewModel.Instance.MakeCallForDialerCampaign(this);
        });

        public ICommand ResetCdrStatisticsForStatus => new DelegateCommand(() =>
        {
            var handler = _cdrStatisticsForStatus.AsrAcdUpdated_10sec_delegate;
            _cdrStatisticsForStatus = new CdrStatisticsForStatus { AsrAcdUpdated_10sec_delegate = handler };
        });

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var dcs = MainViewModel.Instance.DialerCampaigns;
            lock (dcs.DialerCampaignsForAllTenants)
                dcs.DialerCampaignsForAllTenants.Remove(this);
            dcs.OnDialerCampaignEdited(this);
        });
        #endregion

        #region xml
        public XElement ToXml()
        {
            return new XElement("dialerCampaign",
                new XAttribute("id", _dialerCampaignId ?? ""),
                new XAttribute("tenantId", TenantId ?? ""),
                new XAttribute("enabled", _enabled),
                _maxCallsPerSecond.ToXAttribute("maxCallsPerSecond"),
                _maxChannelsCount.ToXAttribute("maxChannelsCount"),
                _maxCallsToAttempt.ToXAttribute("maxCallsToAttempt"),
                string.IsNullOrEmpty(_numberListId_cli) ? null : new XAttribute("numberListId_cli", _numberListId_cli),
                string.IsNullOrEmpty(_numberListId_cld) ? null : new XAttribute("numberListId_cld", _numberListId_cld),
                string.IsNullOrEmpty(_numberSource_cli) ? null : new XAttribute("numberSource_cli", _numberSource_cli),
                string.IsNullOrEmpty(_numberSource_cld) ? null : new XAttribute("numberSource_cld", _numberSource_cld),
                string.IsNullOrEmpty(_pattern_cli) ? null : new XAttribute("pattern_cli", _pattern_cli),
                string.IsNullOrEmpty(_pattern_cld) ? null : new XAttribute("pattern_cld", _pattern_cld),
                _stopIfAsrLessThanThisThresholdPercents.ToXAttribute("stopIfAsrLessThan"),
                _stopIfAcdLessThanThisThresholdSeconds.ToXAttribute("stopIfAcdLessThan"),
                _callxmlScript == null ? null : new XElement("script", new XElement(_callxmlScript)));
        }

        public static DialerCampaignViewModel FromXml(XElement e)
        {
            return new DialerCampaignViewModel
            {
                _dialerCampaignId = (string)e.Attribute("id"),
                TenantId = (string)e.Attribute("tenantId") ?? "",
                _enabled = XmlHelper.ToBooleanDefaultFalse(e.Attribute("enabled")),
                _maxCallsPerSecond = XmlHelper.ToDoubleNullable(e.Attribute("maxCallsPerSecond")),
                _maxChannelsCount = XmlHelper.ToInt32Nullable(e.Attribute("maxChannelsCount")),
                _maxCallsToAttempt = XmlHelper.ToInt32Nullable(e.Attribute("maxCallsToAttempt")),
                _numberListId_cli = (string)e.Attribute("numberListId_cli"),
                _numberListId_cld = (string)e.Attribute("numberListId_cld"),
                _numberSource_cli = (string)e.Attribute("numberSource_cli"),
                _numberSource_cld = (string)e.Attribute("numberSource_cld"),
                _pattern_cli = (string)e.Attribute("pattern_cli"),
                _pattern_cld = (string)e.Attribute("pattern_cld"),
                _stopIfAsrLessThanThisThresholdPercents = XmlHelper.ToDoubleNullable(e.Attribute("stopIfAsrLessThan")),
                _stopIfAcdLessThanThisThresholdSeconds = XmlHelper.ToDoubleNullable(e.Attribute("stopIfAcdLessThan")),
                _callxmlScript = e.Element("script")?.Elements().FirstOrDefault(),
            };
        }
        #endregion

        string IDataElementForHtmlTable.HtmlTableHeader => DisplayModeIsStatus
            ? "<tr><th>Id</th><th>State</th><th>Channels</th><th>ASR</th><th>ACD</th><th></th></tr>"
            : "<tr><th>Id</th><th>State</th><th>Terminator</th><th>Max CPS</th><th>Max channels</th><th>Calls created</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => DisplayModeIsStatus
            ? string.Format("<tr><td><a href='/DialerCampaignDetails.html?id={1}'>{0}</a></td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td><s3Button command='ResetCdrStatisticsForStatus' tooltip='Reset' text='R' refreshTable='true' /></td></tr>",
                HttpUtility.HtmlEncode(_dialerCampaignId), HttpUtility.UrlEncode(_dialerCampaignId), State, CurrentChannelsForWebUI, _cdrStatisticsForStatus.AsrReportHtml, _cdrStatisticsForStatus.AcdReportHtml)
            : string.Format("<tr><td>{0}</td><td>{2}</td><td>{3}</td><td><s3EditText value='MaxCallsPerSecond' width='50px' /></td><td><s3EditText value='MaxChannelsCount' width='50px' /></td><td>{4}</td>" +
                "<td><a href='/DialerCampaignDetails.html?id={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the dialer campaign?' /></td></tr>",
                HttpUtility.HtmlEncode(_dialerCampaignId), HttpUtility.UrlEncode(_dialerCampaignId), State, HttpUtility.HtmlEncode(TerminatorId), CallsCreated);
        string IDataElementForHtmlTable.Id => _dialerCampaignId;
    }
}
