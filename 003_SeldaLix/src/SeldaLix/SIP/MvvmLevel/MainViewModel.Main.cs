using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.SIP.SoftswitchHighLevel;
using SeldaLix.Softswitch;
using SeldaLix.SMPP;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// The hub of the program (one instance, Instance): it loads the settings, creates the CallXML
    /// engine with its softswitch kernel, the settings modules and the CDR, runs the SIP tester's
    /// call generator and the schedulers (dialer campaigns, SMS campaigns, jobs, timers) on the
    /// shared Processor's 10 ms timer, and runs actions queued for the GUI thread when the
    /// launcher calls ExecuteQueuedActionsInGuiThread.
    /// </summary>
    public partial class MainViewModel
    {
        public static MainViewModel Instance { get; private set; }

        public static readonly string[] SettingsFileNamesForSipTester = { "seldalix.siptester.settings.xml" };

        public const string OperationMode_Active = "Active - generation and receiving SIP calls";
        public const string OperationMode_Passive = "Passive - detecting (sniffing) SIP calls";

        private const string OutgoingCallXmlSettingName = "OutgoingCallXml";
        private const string IncomingCallXmlSettingName = "IncomingCallXml";

        bool _disposing;
        bool _reportedCreatingCall;
        CallXmlEngine _callxmlEngine;
        Dictionary<string, string> _optionalVariablesForCallXmlSessions;
        readonly Dictionary<string, XyzApiInitiatedTimer> _xyzApiInitiatedTimers = new Dictionary<string, XyzApiInitiatedTimer>();

        readonly ConcurrentQueue<KeyValuePair<Stopwatch, Action>> _guiThreadActions = new ConcurrentQueue<KeyValuePair<Stopwatch, Action>>();
        readonly Stopwatch _timePassed = Stopwatch.StartNew();
        readonly Random _random = new Random();
        readonly object _generatorLock = new object();
        Stopwatch _generatorElapsed = new Stopwatch();
        double _nextGeneratorTickMs;
        int _currentOutgoingSessionsCount;
        DateTime _timeOfStartingOrLastIncomingCall = DateTime.UtcNow;
        int? _rejectAllNewIncomingCallsAfterThisNumber;
        XElement _incomingCallXmlRootNode;
        string _outgoingCallXml, _incomingCallXml;

        /// <summary>
        /// CLI: (launcher, settings overrides, true, log prefix, settings files, UAC registrations);
        /// service: named launcher, logFileNamePrefix, settingsFileNames, isFailOverInstance,
        /// developerDictionary. developerDictionary holds settings (name, value; names as in
        /// SettingsNames, any case) that override the file's for this run.
        /// </summary>
        public MainViewModel(IMainViewModelLauncher launcher,
            Dictionary<string, string> developerDictionary = null,
            bool cliMode = false,
            string logFileNamePrefix = null,
            string[] settingsFileNames = null,
            ObservableCollection<UacRegistration> uacRegistrations = null,
            bool isFailOverInstance = false)
        {
            Instance = this;
            Launcher = launcher;
            IsFailOverInstance = isFailOverInstance;
            TimeStarted = DateTime.Now;
            UacRegistrations = uacRegistrations;

            settingsFileNames = settingsFileNames ?? SettingsFileNamesForSipTester;
            StaticObjects.Initialize(settingsFileNames, logFileNamePrefix ?? (cliMode ? "SipTesterCLI" : "SeldaLix"));
            if (developerDictionary != null)
                ApplySettingsOverrides(developerDictionary);
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, ">> MainViewModel.ctor() launcher={0}, version {1}", launcher.LauncherType, StaticObjects.AssemblyVersion);

            FirewallInternal = new Firewall();
            Cdr = new CdrViewModel(this);
            CdrDataGridColumnVisibilityManager = new CdrDataGridColumnVisibilityManager();
            OutgoingCallsStressParameters = new StressParameters(this);
            MeasuredEffect = new MeasuredEffect(this) { TimeStarted = TimeStarted };
            PacketAnalyser = new PacketAnalyserViewModel(this);
            PacketAnalyser.PacketAnalyser = new MediaGatewayStandIn.PacketAnalyser(this);
            StepwiseTesting = new StepwiseTesting(this);
            OperationMode = OperationMode_Active;
            EnableCallMeasurements = true;

            _outgoingCallXml = ReadSettingElement(OutgoingCallXmlSettingName);
            ParseOutgoingCallXml();
            _incomingCallXml = ReadSettingElement(IncomingCallXmlSettingName) ?? (ProductInfo.ProductIsSeldalixSoftswitch ? IncomingCallScriptViewModel.DefaultSoftswitchScript : null);
            ParseIncomingCallXml();

            Suppliers = new SuppliersViewModel();
            Employees = new EmployeesViewModel();
            ServicePlans = new ServicePlansViewModel();
            RoutingGroups = new RoutingGroupsViewModel();
            DialerCampaigns = new DialerCampaignsViewModel();
            Jobs = new JobsViewModel();
            NumberListsManager = new NumberListsManager();
            SimOperators = new SimOperatorsViewModel();
            Sims = new SimsViewModel();
            ImportedCdrSets = new ImportedCdrSetsViewModel();
            MoneyMovements = new MoneyMovementsViewModel();
            NotificationSettings = new NotificationSettingsViewModel();
            DynamicBlacklists = new DynamicBlacklists();
            IncomingCallScriptViewModel = new IncomingCallScriptViewModel();
            GatewayLocations = new GatewayLocationsViewModel();
            IvrAudioFilesManager = new IvrAudioFilesManager();

            // A launcher that gives the scripts for incoming calls (the tester window) answers them.
            _callxmlEngine = new CallXmlEngine(launcher as IScriptProviderForIncomingCalls ?? this, settingsFileNames, logFileNamePrefix, this, () =>
            {
                Companies = new Companies(_callxmlEngine.SSK);
                InitializingIsCompleted = true;
                Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, "initializing is completed");
                var h = InitializingCompleted;
                if (h != null)
                    h();
            });

            StaticObjects.Processor.TimerOnAbout10ms += OnTimer10ms;
            StaticObjects.Processor.TimerOn1s += OnTimer1s;
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, "<< MainViewModel.ctor()");
        }

        private static void ApplySettingsOverrides(Dictionary<string, string> settings)
        {
            StaticObjects.InvokeDirectSettingsModificationAndSave(doc =>
            {
                foreach (var kv in settings)
                {
                    SettingsNames n;
                    string name = Enum.TryParse(kv.Key, true, out n) ? n.ToString() : kv.Key;
                    StaticObjects.GetSettingsElement(doc, name, true).Value = kv.Value ?? "";
                }
            });
        }

        private static string ReadSettingElement(string name)
        {
            var doc = StaticObjects.XmlSettingsDocument_readonly;
            var e = doc == null ? null : StaticObjects.GetSettingsElement(doc, name, false);
            return e == null || string.IsNullOrEmpty(e.Value) ? null : e.Value;
        }

        private static void SaveSettingElement(string name, string value)
        {
            StaticObjects.InvokeDirectSettingsModificationAndSave(doc => StaticObjects.GetSettingsElement(doc, name, true).Value = value ?? "");
        }

        #region launcher, threads, time

        public IMainViewModelLauncher Launcher { get; private set; }
        public LauncherType LauncherType { get { return Launcher.LauncherType; } }
        public bool DontRetryToOpenLocalSipPort { get { return Launcher.DontRetryToOpenLocalSipPort; } }
        public bool IsFailOverInstance { get; private set; }

        public bool InitializingIsCompleted { get; private set; }
        public event Action InitializingCompleted;

        /// <summary>
        /// Raised when the scripts that the VoIP status site asked for have all run.
        /// </summary>
        public event Action VoipStatusScriptsCompleted;

        /// <summary>
        /// Delay, ms, of the latest action run by ExecuteQueuedActionsInGuiThread.
        /// </summary>
        public double LastGuiThreadDelayMs { get; private set; }

        /// <summary>
        /// Queues the action for the GUI thread (the launcher's ExecuteQueuedActionsInGuiThread);
        /// false when disposing, unless executeEvenWhenDisposing.
        /// </summary>
        public bool TryBeginInvokeInGuiThread(Action action, bool executeEvenWhenDisposing = false)
        {
            if (_disposing && !executeEvenWhenDisposing)
                return false;
            _guiThreadActions.Enqueue(new KeyValuePair<Stopwatch, Action>(Stopwatch.StartNew(), action));
            return true;
        }

        public void BeginInvokeInGuiThreadWithDelay(int delayMs, Action action)
        {
            Timer t = null;
            t = new Timer(s =>
            {
                t.Dispose();
                TryBeginInvokeInGuiThread(action, false);
            }, null, delayMs, Timeout.Infinite);
        }

        public void ExecuteQueuedActionsInGuiThread()
        {
            KeyValuePair<Stopwatch, Action> a;
            while (_guiThreadActions.TryDequeue(out a))
            {
                LastGuiThreadDelayMs = a.Key.Elapsed.TotalMilliseconds;
                try
                {
                    a.Value();
                }
                catch (Exception exc)
                {
                    OnException(exc);
                }
            }
        }

        public void OnException(Exception exc)
        {
            Logs.OnException(exc, null, null, true);
        }

        public DateTime TimeStarted { get; private set; }
        public TimeSpan TimePassed { get { return _timePassed.Elapsed; } }

        /// <summary>
        /// Now, from the start time and a monotonic clock: a change of the system clock does not
        /// move it.
        /// </summary>
        public DateTime DateTimeNowNonInterrupted { get { return TimeStarted + _timePassed.Elapsed; } }
        public DateTime DateTimeUtcNowNonInterrupted { get { return TimeStarted.ToUniversalTime() + _timePassed.Elapsed; } }
        public DateTime DateTimeNowForCdr { get { return DateTimeNowNonInterrupted; } }

        public ICommand RestartProgram
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    var exe = Process.GetCurrentProcess().MainModule.FileName;
                    Process.Start(exe, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(x => "\"" + x + "\"")));
                    Dispose(false);
                    Environment.Exit(0);
                });
            }
        }

        #endregion

        #region engine

        public CallXmlEngine CallxmlEngine { get { return _callxmlEngine; } }

        public Firewall FirewallInternal { get; private set; }
        public Firewall Firewall { get { return FirewallInternal; } }

        /// <summary>
        /// Registrations given by the program (the CLI's CSV file); RegisterClients reads them.
        /// </summary>
        public ObservableCollection<UacRegistration> UacRegistrations { get; private set; }

        /// <summary>
        /// The most parallel calls the licence allows; the engine sets it when it starts (0 until then).
        /// </summary>
        public int LicensedMaxNumberOfParallelCallsInt { get; set; }

        public string LocalIpAddress
        {
            get { return ReadSettingElement("LocalIpAddress") ?? "127.0.0.1"; }
        }

        public int LocalSipPort
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060); }
        }

        public int LocalSipPortRange
        {
            get
            {
                int r;
                return int.TryParse(ReadSettingElement("LocalSipPortRange"), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) && r > 0 ? r : 1;
            }
        }

        public string LocalSipPortsStr
        {
            get { return LocalSipPortRange > 1 ? LocalSipPort + "-" + (LocalSipPort + LocalSipPortRange - 1) : LocalSipPort.ToString(); }
        }

        public bool EnableSoundCardModule
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.EnableSoundCardModule, 0) != 0; }
        }

        public bool SaveSipPacketsToDisk { get; set; }
        public bool SaveSipAndRtpPacketsToDisk { get; set; }

        public LogLevel LogLevel
        {
            get { return Logs.Log != null ? Logs.Log.Level : LogLevel.Info; }
            set
            {
                if (Logs.Log != null)
                    Logs.Log.Level = value;
            }
        }

        /// <summary>
        /// SIP messages the engine received or sent; kept for the SIP trace of each call.
        /// </summary>
        public event Action<SipModule.Message> ReceivedOrTransmittedSipMessage;

        public void OnReceivedOrTransmittedSipMessage(SipModule.Message message)
        {
            var h = ReceivedOrTransmittedSipMessage;
            if (h != null)
                h(message);
        }

        private void ReportToUser(string text)
        {
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Error, text);
            Launcher.TryShowStringToUser(text);
            Launcher.TryOutputCliString(text, true);
        }

        public void OnInstallationIsCorrupt()
        {
            ReportToUser("the installation is corrupt: the SIP/RTP engine can not be loaded. please reinstall the software");
        }

        /// <summary>
        /// The local SIP port is taken: unless the launcher says not to retry, the engine tries it again in 5 s.
        /// </summary>
        public void OnCantOpenPort(int port, Action<int> retryWithPort)
        {
            ReportToUser(string.Format("can not open local SIP port {0}: it is used by another program", port));
            if (!DontRetryToOpenLocalSipPort)
                BeginInvokeInGuiThreadWithDelay(5000, () => retryWithPort(port));
        }

        public void OnNoRtpNetworkInterfaces()
        {
            ReportToUser("no network interface for RTP media is found");
        }

        public void OnBadLicenseKey()
        {
            ReportToUser("the licence key is not valid");
        }

        public void OnDeactivatedLicense()
        {
            ReportToUser("the licence is deactivated");
        }

        public void OnLimitedLicenseByHighNumberOfCalls()
        {
            ReportToUser("the number of calls is limited by the licence");
        }

        public void OnLimitedSpsLicense()
        {
            ReportToUser("the number of sessions per second is limited by the licence");
        }

        public void GetUacRegistrationsStatus(out string text, out bool success)
        {
            _callxmlEngine.SSK.SipModule.RegisterClients.GetStatus(out text, out success);
        }

        public void ResetStatistics_sync_sskthread()
        {
            MeasuredEffect.AttemptedCallsCount = 0;
            MeasuredEffect.ReceivedCallsCount = 0;
            MeasuredEffect.AnsweredCallsCount = 0;
            MeasuredEffect.FailedCallsCount = 0;
            MeasuredEffect.TimeStarted = DateTimeNowNonInterrupted;
            lock (Cdr.MemoryCalls)
                Cdr.MemoryCalls.Clear();
            TryBeginInvokeInGuiThread(() => Cdr.DisplayedCalls.Clear(), false);
        }

        public ICommand ResetCounters
        {
            get { return new DelegateCommand(() => StaticObjects.Processor.Enqueue(ResetStatistics_sync_sskthread)); }
        }

        #endregion

        #region SIP tester

        public StressParameters OutgoingCallsStressParameters { get; set; }
        public MeasuredEffect MeasuredEffect { get; private set; }
        public PacketAnalyserViewModel PacketAnalyser { get; private set; }
        public StepwiseTesting StepwiseTesting { get; private set; }
        public CdrViewModel Cdr { get; private set; }
        public CdrDataGridColumnVisibilityManager CdrDataGridColumnVisibilityManager { get; private set; }

        public string OperationMode { get; set; }
        public bool EnableCallMeasurements { get; set; }
        public bool DontUpdateVersionAutomatically { get; set; }
        public string CurrentTestId { get; set; }

        /// <summary>
        /// Calls whose CDR waits for measurements (RTP statistics) still to come.
        /// </summary>
        public int PendingCallMeasurementsCount { get; set; }

        public XElement OutgoingCallXmlRootNode { get; private set; }
        public string OutgoingCallXmlLocationLocalPath { get; private set; }

        /// <summary>
        /// The outgoing calls' CallXML script; kept in the settings.
        /// </summary>
        public string OutgoingCallXml
        {
            get { return _outgoingCallXml; }
            set
            {
                _outgoingCallXml = value;
                ParseOutgoingCallXml();
                SaveSettingElement(OutgoingCallXmlSettingName, value);
            }
        }

        /// <summary>
        /// The incoming calls' CallXML script; kept in the settings.
        /// </summary>
        public string IncomingCallXml
        {
            get { return _incomingCallXml; }
            set
            {
                _incomingCallXml = value;
                ParseIncomingCallXml();
                SaveSettingElement(IncomingCallXmlSettingName, value);
            }
        }

        private void ParseOutgoingCallXml()
        {
            OutgoingCallXmlRootNode = string.IsNullOrEmpty(_outgoingCallXml) ? null : XDocument.Parse(_outgoingCallXml, LoadOptions.SetLineInfo).Root;
            OutgoingCallXmlLocationLocalPath = StaticObjects.BaseDirectory;
        }

        private void ParseIncomingCallXml()
        {
            _incomingCallXmlRootNode = string.IsNullOrEmpty(_incomingCallXml) ? null : XDocument.Parse(_incomingCallXml, LoadOptions.SetLineInfo).Root;
        }

        public bool CreateCallsOnTimer { get; private set; }

        /// <summary>
        /// Turns the call generator on or off; turning it on starts counting the period anew
        /// unless doNotResetElapsedDurationCounter.
        /// </summary>
        public void SetCreateCallsOnTimer(bool enable, bool doNotResetElapsedDurationCounter)
        {
            lock (_generatorLock)
            {
                CreateCallsOnTimer = enable;
                if (enable)
                {
                    if (!doNotResetElapsedDurationCounter || !_generatorElapsed.IsRunning)
                    {
                        _generatorElapsed = Stopwatch.StartNew();
                        _nextGeneratorTickMs = 0;
                    }
                }
            }
        }

        public void RejectAllNewIncomingCallsAfterThisNumber(int number)
        {
            _rejectAllNewIncomingCallsAfterThisNumber = number;
            if (MeasuredEffect.ReceivedCallsCount >= number)
                RejectAllNewIncomingCalls2 = true;
        }

        /// <summary>
        /// Set when the number given to RejectAllNewIncomingCallsAfterThisNumber is received.
        /// </summary>
        public bool RejectAllNewIncomingCalls2 { get; private set; }

        public TimeSpan TimeAfterStartingOrReceivingLastIncomingCall
        {
            get { return DateTime.UtcNow - _timeOfStartingOrLastIncomingCall; }
        }

        void IScriptProviderForIncomingCalls.GetCallXmlRootElementForIncomingCall(string callerId, SipCallUri calledId, out XElement callXmlRootElement,
            out string callXmlRootElementLocalPath, out Dictionary<string, string> optionalVariables)
        {
            if (RejectAllNewIncomingCalls2)
                throw new InvalidOperationException("rejecting new incoming calls: the number of calls to receive is reached");
            if (_incomingCallXmlRootNode == null)
                throw new InvalidOperationException("no CallXML script for incoming calls");

            _timeOfStartingOrLastIncomingCall = DateTime.UtcNow;
            MeasuredEffect.ReceivedCallsCount++;
            if (_rejectAllNewIncomingCallsAfterThisNumber != null && MeasuredEffect.ReceivedCallsCount >= _rejectAllNewIncomingCallsAfterThisNumber.Value)
                RejectAllNewIncomingCalls2 = true;

            callXmlRootElement = _incomingCallXmlRootNode;
            callXmlRootElementLocalPath = StaticObjects.BaseDirectory;
            optionalVariables = _optionalVariablesForCallXmlSessions != null ? new Dictionary<string, string>(_optionalVariablesForCallXmlSessions) : new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(CurrentTestId))
                optionalVariables["testId"] = CurrentTestId;
        }

        /// <summary>
        /// The call generator's tick: makes NumberOfCallsPerTick calls when the (fixed or random)
        /// interval has passed, while the total to attempt and the concurrent calls limit allow.
        /// </summary>
        private void GenerateOutgoingCalls()
        {
            var p = OutgoingCallsStressParameters;
            var ssk = _callxmlEngine != null ? _callxmlEngine.SSK : null;
            if (!CreateCallsOnTimer || p == null || ssk == null || OutgoingCallXmlRootNode == null)
                return;
            lock (_generatorLock)
            {
                if (_generatorElapsed.Elapsed.TotalMilliseconds < _nextGeneratorTickMs)
                    return;
                _nextGeneratorTickMs += Math.Max(p.GetNextIntervalMs(_random), 1);
            }
            for (int i = 0; i < p.NumberOfCallsPerTick; i++)
            {
                if (p.MaxNumberOfOutgoingCallsToAttempt != 0 && MeasuredEffect.AttemptedCallsCount >= p.MaxNumberOfOutgoingCallsToAttempt)
                    return;
                int outgoing = _currentOutgoingSessionsCount;
                int current;
                switch (p.CurrentCallsLimitMode)
                {
                    case "outgoing": current = outgoing; break;
                    case "incoming": current = Math.Max(ssk.CallsCount - outgoing, 0); break;
                    default: current = Math.Max(ssk.CallsCount, outgoing); break;
                }
                if (p.MaxNumberOfCurrentCalls > 0 && current >= p.MaxNumberOfCurrentCalls)
                    return;

                MeasuredEffect.AttemptedCallsCount++;
                var session = CreateSingleCall(OutgoingCallXmlRootNode, OutgoingCallXmlLocationLocalPath, false,
                    new Dictionary<string, string> { { "callNumberInBurst", i.ToString() } });
                if (session != null && !session.IsDisposed)
                {
                    Interlocked.Increment(ref _currentOutgoingSessionsCount);
                    session.Disposed += () => Interlocked.Decrement(ref _currentOutgoingSessionsCount);
                }
            }
        }

        /// <summary>
        /// Refreshes the figures that the GUI, the CLI and the reports show.
        /// </summary>
        public void UpdateGui_SskThread(bool updateSystemFigures)
        {
            var ssk = _callxmlEngine != null ? _callxmlEngine.SSK : null;
            if (ssk != null)
                MeasuredEffect.CurrentSskCallsCount = ssk.CallsCount;
            MeasuredEffect.SignalizationThreadCurrentDelayMs = StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds;
            MeasuredEffect.Duration = DateTimeNowNonInterrupted - MeasuredEffect.TimeStarted;
            if (updateSystemFigures)
                MeasuredEffect.UpdateSystemFigures();
        }

        /// <summary>
        /// The report as JSON: {"report": {name: value, ...}, "calls": [CDR of the calls in memory]}.
        /// </summary>
        public void SaveJsonReport(string fileName)
        {
            var sb = new StringBuilder("{\"report\": {");
            sb.Append(string.Join(", ", MeasuredEffect.GetReportFields().Select(f => string.Format("\"{0}\": \"{1}\"",
                HttpUtility.JavaScriptStringEncode(f.Key), HttpUtility.JavaScriptStringEncode(f.Value ?? "")))));
            List<CallViewModel> calls;
            lock (Cdr.MemoryCalls)
                calls = Cdr.MemoryCalls.ToList();
            sb.Append("}, \"calls\": ").Append(CdrViewModel.CallsToJSON(calls, false, false)).Append("}");
            string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(dir);
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        // object, not DataGrid: the CLI and the service load this class under Mono, which has no WPF.
        readonly List<object> _dataGridsToUpdateCustomCdrFields = new List<object>();

        /// <summary>
        /// The grid gets a column for each custom CDR field that calls carry.
        /// </summary>
        public void RegisterDataGridToUpdateCustomCdrFields(DataGrid dataGrid)
        {
            lock (_dataGridsToUpdateCustomCdrFields)
                _dataGridsToUpdateCustomCdrFields.Add(dataGrid);
        }

        public void UnregisterDataGridToUpdateCustomCdrFields(DataGrid dataGrid)
        {
            lock (_dataGridsToUpdateCustomCdrFields)
                _dataGridsToUpdateCustomCdrFields.Remove(dataGrid);
        }

        #endregion

        #region softswitch

        public OriginatorsViewModel Originators { get { return _callxmlEngine.SSK.Originators; } }
        public TerminatorsViewModel Terminators { get { return _callxmlEngine.SSK.Terminators; } }
        public TenantsViewModel Tenants { get { return _callxmlEngine.SSK.Tenants; } }
        public GatewaysViewModel Gateways { get { return _callxmlEngine.SSK.Gateways; } }
        public DIDsViewModel DIDs { get { return _callxmlEngine.SSK.DIDs; } }
        public PricelistsViewModel Pricelists { get { return _callxmlEngine.SSK.Pricelists; } }

        public SuppliersViewModel Suppliers { get; private set; }
        public EmployeesViewModel Employees { get; private set; }
        public ServicePlansViewModel ServicePlans { get; private set; }
        public RoutingGroupsViewModel RoutingGroups { get; private set; }
        public DialerCampaignsViewModel DialerCampaigns { get; private set; }
        public JobsViewModel Jobs { get; private set; }
        public NumberListsManager NumberListsManager { get; private set; }
        public SimOperatorsViewModel SimOperators { get; private set; }
        public SimsViewModel Sims { get; private set; }
        public ImportedCdrSetsViewModel ImportedCdrSets { get; private set; }
        public MoneyMovementsViewModel MoneyMovements { get; private set; }
        public NotificationSettingsViewModel NotificationSettings { get; private set; }
        public Companies Companies { get; private set; }
        public DynamicBlacklists DynamicBlacklists { get; private set; }
        public IncomingCallScriptViewModel IncomingCallScriptViewModel { get; private set; }
        // The kernel's SMPP module (null when the product runs none) holds the SMPP entities.
        public Esmes Esmes { get { return SmppModule?.Esmes; } }
        public Mcs Mcs { get { return SmppModule?.Mcs; } }
        public SmppServers SmppServers { get { return SmppModule?.SmppServers; } }
        public SmsCampaigns SmsCampaigns { get { return SmppModule?.SmsCampaigns; } }
        SmppModule SmppModule { get { return _callxmlEngine?.SSK?.SmppModule; } }
        public SmsCdr SmsCdr { get { return SmppModule?.Cdr; } }
        public GatewayLocationsViewModel GatewayLocations { get; private set; }
        public IvrAudioFilesManager IvrAudioFilesManager { get; private set; }
        public CallCenterAgents CallcenterAgents { get { return _callxmlEngine.SSK.CallCenterAgents; } }
        /// <summary>
        /// The Blacklists page: the dynamic blacklists.
        /// </summary>
        public DynamicBlacklists Blacklists { get { return DynamicBlacklists; } }

        /// <summary>
        /// The admin's settings table: every setting of SettingsNames.
        /// </summary>
        public List<SettingsItemViewModel> SettingsItems
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                return Enum.GetValues(typeof(SettingsNames)).Cast<SettingsNames>().Select(x => new SettingsItemViewModel(x)).ToList();
            }
        }

        /// <summary>
        /// The incoming calls' script as the web UI's pages (/Incoming.html, the CallXML editor of
        /// /IncomingVisual.html) read and write it: a tenant's own script (run by &lt;runtenantscript&gt;)
        /// for a tenant, else the system's. A script that does not parse is refused and the old one stays.
        /// </summary>
        public string IncomingCallXmlForVisualWebUI
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                var tenant = WebThreadContext.CurrentTenant;
                return tenant == null ? IncomingCallXml : (tenant.Script ?? new XElement("callxml")).ToString();
            }
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                var script = XElement.Parse(value);
                if (WebThreadContext.CurrentTenant != null)
                    WebThreadContext.CurrentTenant.Script = script;
                else
                    IncomingCallXml = value;
            }
        }

        /// <summary>
        /// The CallXML editor's help: the documentation of each action by its tag.
        /// </summary>
        public Dictionary<string, Lib.HtmlDocParser.CallXmlActionDoc> CallXmlActionDocs { get { return Lib.HtmlDocParser.CallXmlDocs; } }

        /// <summary>
        /// The CallXML editor's list of actions: &lt;actions&gt;&lt;action tag requiredAttrs (names
        /// separated by ';')/&gt;...&lt;/actions&gt;.
        /// </summary>
        public string CallXmlActionsInfoXml
        {
            get
            {
                return new XElement("actions", Lib.HtmlDocParser.CallXmlDocs.Values.Select(x => new XElement("action", new XAttribute("tag", x.TagName),
                    new XAttribute("requiredAttrs", string.Join(";", x.ParsedAttributes.Where(a => a.Optionality == "required").Select(a => a.Name)))))).ToString();
            }
        }

        /// <summary>
        /// The web user's originator (web pages of an originator).
        /// </summary>
        public OriginatorViewModel CurrentOriginator { get { return WebThreadContext.CurrentOriginator; } }

        /// <summary>
        /// A SIP auth user may be used once among originators, terminators and auth credentials.
        /// </summary>
        public void AssertUniqueSipAuthUser(string sipAuthUser)
        {
            if (string.IsNullOrEmpty(sipAuthUser))
                return;
            if (Originators.AuthUserExists(sipAuthUser) || Terminators.TerminatorsForAllTenants.Any(x => x.AuthUser == sipAuthUser))
                throw new ArgumentException(string.Format("SIP auth user '{0}' is already used", sipAuthUser));
        }

        /// <summary>
        /// A web UI user id may be used once among tenants, originators, suppliers and employees.
        /// </summary>
        public void AssertUniqueWebUiAuthUser(string webUiUserId)
        {
            if (string.IsNullOrEmpty(webUiUserId))
                return;
            if (Tenants.GetTenantById(webUiUserId, true) != null || Originators.OriginatorsForAllTenants.Any(x => x.WebUiUserId == webUiUserId)
                || Suppliers.SuppliersForAllTenants.Any(x => x.WebUiUserId == webUiUserId) || Employees.EmployeesForAllTenants.Any(x => x.WebUserId == webUiUserId))
                throw new ArgumentException(string.Format("web UI user '{0}' is already used", webUiUserId));
        }

        #endregion

        #region web UI

        public TenantViewModel CurrentTenant { get { return WebThreadContext.CurrentTenantCL; } }

        /// <summary>
        /// The web user's CDR filters and asynchronous CDR loading (see WebThreadContext).
        /// </summary>
        public WebUserCommonFields WebUserCommonFields { get { return WebThreadContext.WebUserCommonFields; } }
        /// <summary>
        /// The CDR2NL page: the web user's CDR analyser.
        /// </summary>
        public Cdr2nlProcessor CDR2NL { get { return WebUserCommonFields.Cdr2nlProcessor; } }

        readonly CdrStatisticsViewModel _adminCdrStatistics = new CdrStatisticsViewModel();

        /// <summary>
        /// The CDR statistics of the web user: the employee's, the supplier's, the tenant's, else the admin's.
        /// </summary>
        public CdrStatisticsViewModel CdrStatistics
        {
            get
            {
                if (WebThreadContext.CurrentEmployee != null)
                    return WebThreadContext.CurrentEmployee.CdrStatistics;
                if (WebThreadContext.CurrentSupplier != null)
                    return WebThreadContext.CurrentSupplier.CdrStatistics;
                if (WebThreadContext.CurrentTenant != null)
                    return WebThreadContext.CurrentTenant.CdrStatistics;
                return _adminCdrStatistics;
            }
        }

        /// <summary>
        /// The web user's own count (WebUserCommonFields).
        /// </summary>
        public int MaxDisplayedCurrentCallsForWebUI
        {
            get { return WebUserCommonFields.MaxDisplayedCurrentCallsForWebUI; }
            set { WebUserCommonFields.MaxDisplayedCurrentCallsForWebUI = value; }
        }

        /// <summary>
        /// The current calls of the web user's tenant (all for the admin; an originator's own, a supplier's through
        /// its terminators), newest first, at most MaxDisplayedCurrentCallsForWebUI; the rows render as current calls.
        /// </summary>
        public List<CallViewModel> DisplayedCurrentCallsForWebUI
        {
            get
            {
                CallViewModel.DisplayMode = CallViewModel.DisplayModes.CurrentCallsForWebUI;
                return GetCurrentCallsForWebUI();
            }
        }

        /// <summary>
        /// As DisplayedCurrentCallsForWebUI, rendered for the status page (rates, margin, originator, terminator).
        /// </summary>
        public List<CallViewModel> DisplayedCurrentCallsForStatusWebUI
        {
            get
            {
                CallViewModel.DisplayMode = CallViewModel.DisplayModes.CurrentCallsForStatusWebUI;
                return GetCurrentCallsForWebUI();
            }
        }

        private List<CallViewModel> GetCurrentCallsForWebUI()
        {
            WebThreadContext.AssertReadAccessForWebAPI();
            var ssk = _callxmlEngine != null ? _callxmlEngine.SSK : null;
            if (ssk == null)
                return new List<CallViewModel>();
            string tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;
            var originator = WebThreadContext.CurrentOriginator;
            var supplierTerminatorIds = WebThreadContext.CurrentSupplier?.TerminatorIds;
            return ssk.Calls.Select(x => x.CallViewModel).Where(x => x != null && (tenantId == "" || x.TenantId == tenantId)
                && (originator == null || x.OriginatorId == originator.OriginatorId) && (supplierTerminatorIds == null || supplierTerminatorIds.Contains(x.TerminatorId)))
                .OrderByDescending(x => x.DateCreated).Take(MaxDisplayedCurrentCallsForWebUI).ToList();
        }

        public string[] LogLevels
        {
            get { return Enum.GetNames(typeof(LogLevel)); }
        }

        /// <summary>
        /// A file of the system log (Logs/yyyy_MM_dd/HH_name.log) as a row of the log files page.
        /// </summary>
        public class SystemLogFile : IDataElementForHtmlTable
        {
            public string Date { get; set; }
            public string FileName { get; set; }
            public long Size { get; set; }

            public string HtmlTableHeader { get { return "<tr><th>Date</th><th>File</th><th>Size, KB</th></tr>"; } }

            public string HtmlTableRow
            {
                get
                {
                    return string.Format("<tr><td>{0}</td><td><a href='/SystemLogFile.html?date={1}&file={2}' target='_blank'>{3}</a></td><td>{4}</td></tr>",
                        HttpUtility.HtmlEncode(Date), HttpUtility.UrlEncode(Date), HttpUtility.UrlEncode(FileName), HttpUtility.HtmlEncode(FileName), Size / 1024);
                }
            }

            public string Id { get { return Date + "/" + FileName; } }
        }

        /// <summary>
        /// The log's files, newest first.
        /// </summary>
        public List<SystemLogFile> SystemLogFiles
        {
            get
            {
                WebThreadContext.AssertReadAccessForWebAPI();
                var r = new List<SystemLogFile>();
                if (Logs.Log == null || !Directory.Exists(Logs.Log.path))
                    return r;
                foreach (var dir in Directory.GetDirectories(Logs.Log.path))
                    foreach (var f in Directory.GetFiles(dir))
                        r.Add(new SystemLogFile { Date = Path.GetFileName(dir), FileName = Path.GetFileName(f), Size = new FileInfo(f).Length });
                return r.OrderByDescending(x => x.Date).ThenByDescending(x => x.FileName).ToList();
            }
        }

        /// <summary>
        /// Deletes the log's files that are not open for writing.
        /// </summary>
        public ICommand DeleteAllSystemLogFiles
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    foreach (var f in SystemLogFiles)
                    {
                        try
                        {
                            File.Delete(Path.Combine(Logs.Log.path, f.Date, f.FileName));
                        }
                        catch (IOException)
                        {
                            // the file being written now stays
                        }
                    }
                });
            }
        }

        public string MailSenderServer
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderServer); }
            set { SetMailSetting(SettingsNames.MailSenderServer, value); }
        }

        public string MailSenderServerPort
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderServerPort); }
            set { SetMailSetting(SettingsNames.MailSenderServerPort, value); }
        }

        public string MailSenderUserName
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderUserName); }
            set { SetMailSetting(SettingsNames.MailSenderUserName, value); }
        }

        public string MailSenderFrom
        {
            get { return StaticObjects.GetSettingsStringValue(SettingsNames.MailSenderFrom); }
            set { SetMailSetting(SettingsNames.MailSenderFrom, value); }
        }

        public bool MailSenderUseSsl2
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.MailSenderUseSsl, 0) != 0; }
            set { SetMailSetting(SettingsNames.MailSenderUseSsl, value ? "1" : "0"); }
        }

        /// <summary>
        /// Write only: the password is kept encrypted and never shown (reads give "").
        /// </summary>
        public string MailSenderPassword34
        {
            get { return ""; }
            set { SetMailSetting(SettingsNames.MailSenderPassword, StaticObjects.EncryptDemoEventMessage(value)); }
        }

        private static void SetMailSetting(SettingsNames name, string value)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            StaticObjects.SetSettingsValueAndSaveAndAply(name, value);
        }

        public string SendTestEmailTo { get; set; }
        public string SendTestEmailResult { get; private set; }

        /// <summary>
        /// Sends a test e-mail to SendTestEmailTo with the mail settings; SendTestEmailResult tells how it went.
        /// </summary>
        public ICommand SendTestEmail
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    WebThreadContext.AssertWriteAccessForWebAPI();
                    SendTestEmailResult = "sending...";
                    MailSender.Send(null, false, new MailSender.Parameters(SendTestEmailTo, "test email", "This is a test email.", exc =>
                        SendTestEmailResult = exc == null ? "sent successfully" : "error: " + exc.Message));
                });
            }
        }

        #endregion

        #region timers

        private void OnTimer10ms()
        {
            if (_disposing)
                return;
            try
            {
                GenerateOutgoingCalls();
                if (_callxmlEngine != null && _callxmlEngine.SSK != null && InitializingIsCompleted)
                {
                    MakeCallsForDialerCampaigns();
                    CreateCallxmlSessionsForSmsCampaigns();
                    MakeCallsForJobs();
                    MakeCallsForXyzApiInitiatedTimers();
                }
            }
            catch (Exception exc)
            {
                OnException(exc);
            }
        }

        private void OnTimer1s()
        {
            if (_disposing)
                return;
            try
            {
                UpdateGui_SskThread(true);
                StepwiseTesting.OnTimer();
                StepwiseTesting.OnTimer1s();
                if (_callxmlEngine != null && _callxmlEngine.SSK != null && InitializingIsCompleted)
                    OnTimer1s_SoftswitchEntities();
                PingVoipStatus();
            }
            catch (Exception exc)
            {
                OnException(exc);
            }
        }

        private int _timer1sCount;

        /// <summary>
        /// The entities' periodic procedures, on this (the SSK's) thread; the "guithread" ones are
        /// queued for the GUI thread; the 10-minute ones run every 600th second.
        /// </summary>
        private void OnTimer1s_SoftswitchEntities()
        {
            Originators.OnTimer1S();
            Terminators.OnTimer1S();
            Gateways.OnTimer1S();
            Sims.OnTimer1S();
            DialerCampaigns.OnTimer1S();
            Jobs.OnTimer1S();
            NotificationSettings.OnTimer1S_sskthread();
            OssBssConnectionManager.SettingsManagerProcessorOnTimerOn1S();
            TryBeginInvokeInGuiThread(Tenants.OnTimer1S_guithread);
            if (++_timer1sCount % 600 == 0)
            {
                Originators.OnTimer10M();
                Suppliers.OnTimer10M();
                Tenants.OnTimer10min();
                Employees.OnTimer_10min();
            }
        }

        #endregion

        /// <summary>
        /// Stops the schedulers, the engine and the settings and log; with disposeAsync the
        /// engine is disposed on a pool thread.
        /// </summary>
        public void Dispose(bool disposeAsync)
        {
            Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, ">> MainViewModel.Dispose(disposeAsync={0})", disposeAsync);
            if (_disposing)
                return;
            _disposing = true;
            CreateCallsOnTimer = false;
            Action dispose = () =>
            {
                try
                {
                    StaticObjects.Processor.TimerOnAbout10ms -= OnTimer10ms;
                    StaticObjects.Processor.TimerOn1s -= OnTimer1s;
                    if (_callxmlEngine != null)
                        _callxmlEngine.Dispose();
                    DialerCampaigns.Dispose();
                    Cdr.Dispose();
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, null, "disposing MainViewModel", true);
                }
                StaticObjects.Dispose();
                if (Instance == this)
                    Instance = null;
            };
            if (disposeAsync)
                ThreadPool.QueueUserWorkItem(s => dispose());
            else
                dispose();
        }
    }
}
