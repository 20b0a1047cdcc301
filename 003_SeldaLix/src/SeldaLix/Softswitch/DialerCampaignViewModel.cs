using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A dialer campaign: while enabled, MainViewModel starts its CallXML script (a &lt;call terminatorId&gt;
    /// through a terminator) every IntervalMs, within its limits (LimitsAllowCall) and up to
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
        public double? _stopIfFasrHigherThanThisThresholdPercents;
        public string _stopIfAcdAsrLessThanThresholdEmail;
        public bool _restartThisServerIfNoResponseFromDestination;
        public string _hourlyChartPointsStr;
        public double? _maxChannelsCountDeviationPercents;
        double _maxChannelsCountDeviationRandom;
        public TimeSpan? _scheduleDailyStart;
        public TimeSpan? _scheduleDailyStop;
        public int? _maxDailyTotalConnectedMinutes;
        public int? _maxMonthlyTotalConnectedMinutes;
        public int _thisXxxConnectedSeconds_DC_DelimiterHour;
        /// <summary>
        /// The day (shifted back by the delimiter hour) that the daily and monthly connected seconds belong to.
        /// </summary>
        public DateTime _thisXxxConnectedSeconds_DC_Day;
        public int _thisDayConnectedSeconds_DC;
        public int _thisMonthConnectedSeconds_DC;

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
        public double? StopIfFasrHigherThanThisThresholdPercents { get { return _stopIfFasrHigherThanThisThresholdPercents; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _stopIfFasrHigherThanThisThresholdPercents = value; OnEdited(); } }
        /// <summary>
        /// Addresses (separated by ';' or ',') told when a threshold pauses the campaign.
        /// </summary>
        public string StopIfAcdAsrLessThanThresholdEmail { get { return _stopIfAcdAsrLessThanThresholdEmail; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _stopIfAcdAsrLessThanThresholdEmail = value; OnEdited(); } }
        public bool RestartThisServerIfNoResponseFromDestination { get { return _restartThisServerIfNoResponseFromDestination; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _restartThisServerIfNoResponseFromDestination = value; OnEdited(); } }
        /// <summary>
        /// Points "[hour]-[coefficient 0..1]; ..." of the daily chart that scales MaxChannelsCount (see MaxChannelsCountNow).
        /// </summary>
        public string HourlyChartPointsStr { get { return _hourlyChartPointsStr; } set { WebThreadContext.AssertWriteAccessForWebAPI(); HourlyCoefficient(value, 0); /* a wrong format throws here */ _hourlyChartPointsStr = value; OnEdited(); } }
        public double? MaxChannelsCountDeviationPercents { get { return _maxChannelsCountDeviationPercents; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxChannelsCountDeviationPercents = value; OnEdited(); } }
        public string MaxDailyTotalConnectedMinutesStr { get { return _maxDailyTotalConnectedMinutes?.ToString() ?? ""; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxDailyTotalConnectedMinutes = string.IsNullOrEmpty(value) ? null : (int?)int.Parse(value); OnEdited(); } }
        public string MaxMonthlyTotalConnectedMinutesStr { get { return _maxMonthlyTotalConnectedMinutes?.ToString() ?? ""; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _maxMonthlyTotalConnectedMinutes = string.IsNullOrEmpty(value) ? null : (int?)int.Parse(value); OnEdited(); } }
        /// <summary>
        /// Hour of the day when the daily and monthly connected minutes start again from 0.
        /// </summary>
        public int ThisXxxConnectedSeconds_DC_DelimiterHour { get { return _thisXxxConnectedSeconds_DC_DelimiterHour; } set { WebThreadContext.AssertWriteAccessForWebAPI(); _thisXxxConnectedSeconds_DC_DelimiterHour = value; OnEdited(); } }
        /// <summary>
        /// Daily schedule (server time) in which the campaign makes calls, edited as hours and minutes; none while a start or stop hour is empty.
        /// </summary>
        public string ScheduleDailyStartHstr { get { return ScheduleHstr(_scheduleDailyStart); } set { WebThreadContext.AssertWriteAccessForWebAPI(); _scheduleDailyStart = ScheduleTime(value, ScheduleDailyStartMstr); OnEdited(); } }
        public string ScheduleDailyStartMstr { get { return ScheduleMstr(_scheduleDailyStart); } set { WebThreadContext.AssertWriteAccessForWebAPI(); _scheduleDailyStart = ScheduleTime(ScheduleDailyStartHstr, value); OnEdited(); } }
        public string ScheduleDailyStopHstr { get { return ScheduleHstr(_scheduleDailyStop); } set { WebThreadContext.AssertWriteAccessForWebAPI(); _scheduleDailyStop = ScheduleTime(value, ScheduleDailyStopMstr); OnEdited(); } }
        public string ScheduleDailyStopMstr { get { return ScheduleMstr(_scheduleDailyStop); } set { WebThreadContext.AssertWriteAccessForWebAPI(); _scheduleDailyStop = ScheduleTime(ScheduleDailyStopHstr, value); OnEdited(); } }
        static string ScheduleHstr(TimeSpan? t) => t == null ? "" : ((int)t.Value.TotalHours).ToString();
        static string ScheduleMstr(TimeSpan? t) => t == null ? "" : t.Value.Minutes.ToString("00");
        static TimeSpan? ScheduleTime(string h, string m) => string.IsNullOrEmpty(h) ? null : (TimeSpan?)new TimeSpan(int.Parse(h), string.IsNullOrEmpty(m) ? 0 : int.Parse(m), 0);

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
        public string CallxmlScriptDescription => "Your own CallXML script, run for each call of the campaign. Variables $cli; and $cld; hold the caller and called numbers from the campaign's number lists or patterns; the terminator is the 'terminatorId' attribute of its <call>.";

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
            return LimitsAllowCall(n);
        }

        /// <summary>
        /// A new call is allowed below MaxChannelsCountNow, within the daily schedule and below the daily and monthly connected minutes.
        /// </summary>
        bool LimitsAllowCall(int currentCallsCount)
        {
            var max = MaxChannelsCountNow;
            int live = LiveConnectedSeconds;
            return (max == null || currentCallsCount < max.Value) && IsInDailySchedule(MainViewModel.Instance.DateTimeNowNonInterrupted.TimeOfDay)
                && !(_thisDayConnectedSeconds_DC + live >= _maxDailyTotalConnectedMinutes * 60) && !(_thisMonthConnectedSeconds_DC + live >= _maxMonthlyTotalConnectedMinutes * 60);
        }

        bool IsInDailySchedule(TimeSpan t) => _scheduleDailyStart == null || _scheduleDailyStop == null ? true
            : _scheduleDailyStart <= _scheduleDailyStop ? t >= _scheduleDailyStart && t < _scheduleDailyStop : t >= _scheduleDailyStart || t < _scheduleDailyStop;

        /// <summary>
        /// MaxChannelsCount times the daily chart's coefficient now, lowered by a random part (drawn each minute) of MaxChannelsCountDeviationPercents.
        /// </summary>
        public int? MaxChannelsCountNow => _maxChannelsCount == null ? null : (int?)Math.Round(_maxChannelsCount.Value * HourlyCoefficient(_hourlyChartPointsStr, MainViewModel.Instance.DateTimeNowNonInterrupted.TimeOfDay.TotalHours)
            * (1 - (_maxChannelsCountDeviationPercents ?? 0) / 100 * _maxChannelsCountDeviationRandom));

        /// <summary>
        /// The coefficient at this hour, linear between the points (the first and last point hold before and after them); 1 without points.
        /// </summary>
        static double HourlyCoefficient(string pointsStr, double hour)
        {
            var points = (pointsStr ?? "").Split(';').Where(x => x.Trim() != "").Select(x => x.Split('-'))
                .Select(x => new { H = double.Parse(x[0], StaticObjects.CultureInfoEnUs), C = double.Parse(x[1], StaticObjects.CultureInfoEnUs) }).OrderBy(x => x.H).ToList();
            if (points.Count == 0) return 1;
            var a = points.LastOrDefault(x => x.H <= hour) ?? points[0];
            var b = points.FirstOrDefault(x => x.H > hour) ?? points[points.Count - 1];
            return b.H == a.H ? a.C : a.C + (b.C - a.C) * (hour - a.H) / (b.H - a.H);
        }

        /// <summary>
        /// Seconds since answer of the campaign's current calls.
        /// </summary>
        int LiveConnectedSeconds
        {
            get
            {
                var ssk = MainViewModel.Instance.CallxmlEngine.SSK;
                lock (ssk.SipCalls)
                    return (int)ssk.SipCalls.Values.Where(x => x.DialerCampaign == this && x.DateAnsweredSskCpuTime != null).Sum(x => (ssk.DateTimeNow - x.DateAnsweredSskCpuTime.Value).TotalSeconds);
            }
        }

        public string ThisDayTotalConnectedMinutesStr => TimeSpan.FromSeconds(_thisDayConnectedSeconds_DC + LiveConnectedSeconds).TotalMinutes.ToString("0.0");
        public string ThisMonthTotalConnectedMinutesStr => TimeSpan.FromSeconds(_thisMonthConnectedSeconds_DC + LiveConnectedSeconds).TotalMinutes.ToString("0.0");

        public void OnCallEnded(SipCall call, StatusCode releaseCause, TimeSpan? answeredDuration, Dictionary<string, string> variables)
        {
            _thisDayConnectedSeconds_DC += (int)(answeredDuration?.TotalSeconds ?? 0);
            _thisMonthConnectedSeconds_DC += (int)(answeredDuration?.TotalSeconds ?? 0);
            _cdrStatisticsForStatus.OnCallEnded(releaseCause, answeredDuration, releaseCause == StatusCode.ServiceUnavailable, call.BlockedByFilter, null);
            if (_restartThisServerIfNoResponseFromDestination && answeredDuration == null && !call.ReceivedProvisionalResponseP)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Error, "no response from destination: restarting this server");
                Process.Start("shutdown", "/r /f /t 0");
            }
        }

        /// <summary>
        /// Pauses the campaign (and tells StopIfAcdAsrLessThanThresholdEmail) when, after more than 1000 calls, the recent ASR or ACD
        /// is below its threshold or the FAS rate above its one.
        /// </summary>
        void AsrAcdUpdated10Sec(float? asr, float? acd)
        {
            if (!_enabled || CallsCreated <= 1000) return;
            var fasr = _cdrStatisticsForStatus.LoopedFasRate;
            string reason = asr < _stopIfAsrLessThanThisThresholdPercents ? string.Format("ASR {0:0.0}% is less than {1}%", asr, _stopIfAsrLessThanThisThresholdPercents)
                : acd < _stopIfAcdLessThanThisThresholdSeconds ? string.Format("ACD {0:0.0}s is less than {1}s", acd, _stopIfAcdLessThanThisThresholdSeconds)
                : fasr > _stopIfFasrHigherThanThisThresholdPercents ? string.Format("FAS rate {0:0.0}% is greater than {1}%", fasr, _stopIfFasrHigherThanThisThresholdPercents) : null;
            if (reason == null) return;
            Logs.WriteToLog(LogModule.callxml, this, LogLevel.Info, "stopping dialer campaign: {0}", reason);
            Stop();
            foreach (var email in (_stopIfAcdAsrLessThanThresholdEmail ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var del = MailSender.GetSendDelegate();
                del.BeginInvoke(null, false, new MailSender.Parameters(email.Trim(), "dialer campaign '" + this + "' is paused", "Dialer campaign '" + this + "' is paused: " + reason,
                    (exc) => { if (exc != null) MainViewModel.Instance.OnException(exc); }), del.EndInvoke, null);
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
            var day = MainViewModel.Instance.DateTimeNowNonInterrupted.AddHours(-_thisXxxConnectedSeconds_DC_DelimiterHour).Date;
            if (day != _thisXxxConnectedSeconds_DC_Day)
            {
                if (day.Month != _thisXxxConnectedSeconds_DC_Day.Month || day.Year != _thisXxxConnectedSeconds_DC_Day.Year)
                    _thisMonthConnectedSeconds_DC = 0;
                _thisDayConnectedSeconds_DC = 0;
                _thisXxxConnectedSeconds_DC_Day = day;
            }
        }

        int _callsCreatedOneMinuteAgo;
        /// <summary>
        /// Watchdog: warns when an enabled campaign created no call during the last minute though its limits allow one.
        /// </summary>
        public void DcWdtThread_TimerOn1m()
        {
            _maxChannelsCountDeviationRandom = (_random ?? (_random = new Random())).NextDouble();
            int created = CallsCreated;
            if (_enabled && created == _callsCreatedOneMinuteAgo && (_maxCallsToAttempt == null || created < _maxCallsToAttempt.Value)
                && LimitsAllowCall(_currentCallsCount))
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

        public ICommand ResetThisDayTotalConnectedTime => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _thisDayConnectedSeconds_DC = 0;
            OnEdited();
        });

        public ICommand ResetThisMonthTotalConnectedTime => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            _thisMonthConnectedSeconds_DC = 0;
            OnEdited();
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
                _stopIfFasrHigherThanThisThresholdPercents.ToXAttribute("stopIfFasrHigherThan"),
                string.IsNullOrEmpty(_stopIfAcdAsrLessThanThresholdEmail) ? null : new XAttribute("stopEmail", _stopIfAcdAsrLessThanThresholdEmail),
                _restartThisServerIfNoResponseFromDestination.ToXAttribute("restartThisServerIfNoResponse"),
                string.IsNullOrEmpty(_hourlyChartPointsStr) ? null : new XAttribute("hourlyChartPoints", _hourlyChartPointsStr),
                _maxChannelsCountDeviationPercents.ToXAttribute("maxChannelsCountDeviationPercents"),
                _scheduleDailyStart == null ? null : new XAttribute("scheduleDailyStart", _scheduleDailyStart.Value),
                _scheduleDailyStop == null ? null : new XAttribute("scheduleDailyStop", _scheduleDailyStop.Value),
                _maxDailyTotalConnectedMinutes.ToXAttribute("maxDailyTotalConnectedMinutes"),
                _maxMonthlyTotalConnectedMinutes.ToXAttribute("maxMonthlyTotalConnectedMinutes"),
                _thisXxxConnectedSeconds_DC_DelimiterHour.ToXAttribute("connectedSecondsDelimiterHour"),
                _thisXxxConnectedSeconds_DC_Day.ToXAttribute("connectedSecondsDay"),
                _thisDayConnectedSeconds_DC.ToXAttribute("thisDayConnectedSeconds"),
                _thisMonthConnectedSeconds_DC.ToXAttribute("thisMonthConnectedSeconds"),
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
                _stopIfFasrHigherThanThisThresholdPercents = XmlHelper.ToDoubleNullable(e.Attribute("stopIfFasrHigherThan")),
                _stopIfAcdAsrLessThanThresholdEmail = (string)e.Attribute("stopEmail"),
                _restartThisServerIfNoResponseFromDestination = XmlHelper.ToBooleanDefaultFalse(e.Attribute("restartThisServerIfNoResponse")),
                _hourlyChartPointsStr = (string)e.Attribute("hourlyChartPoints"),
                _maxChannelsCountDeviationPercents = XmlHelper.ToDoubleNullable(e.Attribute("maxChannelsCountDeviationPercents")),
                _scheduleDailyStart = (TimeSpan?)e.Attribute("scheduleDailyStart"),
                _scheduleDailyStop = (TimeSpan?)e.Attribute("scheduleDailyStop"),
                _maxDailyTotalConnectedMinutes = XmlHelper.ToInt32Nullable(e.Attribute("maxDailyTotalConnectedMinutes")),
                _maxMonthlyTotalConnectedMinutes = XmlHelper.ToInt32Nullable(e.Attribute("maxMonthlyTotalConnectedMinutes")),
                _thisXxxConnectedSeconds_DC_DelimiterHour = XmlHelper.ToInt32Nullable(e.Attribute("connectedSecondsDelimiterHour")) ?? 0,
                _thisXxxConnectedSeconds_DC_Day = XmlHelper.ToDateTimeNullable(e.Attribute("connectedSecondsDay")) ?? default(DateTime),
                _thisDayConnectedSeconds_DC = XmlHelper.ToInt32Nullable(e.Attribute("thisDayConnectedSeconds")) ?? 0,
                _thisMonthConnectedSeconds_DC = XmlHelper.ToInt32Nullable(e.Attribute("thisMonthConnectedSeconds")) ?? 0,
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
