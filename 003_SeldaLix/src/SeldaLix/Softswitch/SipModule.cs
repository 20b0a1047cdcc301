/*
 * Creates and owns the native media gateway, acts as its controller, and exposes load checks for
 * new calls and registrations. BeginInitialize creates the gateway synchronously. On success it
 * creates the fax module and outbound register clients, then starts a HandleSIPEvents loop that
 * re-enqueues itself on the shared processor. Finally it invokes the caller's callback and raises
 * AvailabilityChanged. On COM failure it either asks the GUI for action or enqueues another
 * attempt. Thresholds for rejecting calls come from settings and are re-read every second by
 * OnTimer1s. The gateway calls back in to report incoming calls, SIP traffic, logging and license
 * events.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SIP.SoftswitchHighLevel;
using SeldaLix.CRM.Client;

namespace SeldaLix.Softswitch
{
    [ComVisible(false)]
    public class SipModule : IMediaGatewayController
    {
        /// <summary>
        /// Both limits are read from the gateway in GetMaxConcurrentCallsValues; they stay zero
        /// until the gateway exists.
        /// </summary>
        public int MaxParallelCallsCount { get; private set; }
        public int MaxCreatedAndReceivedCallsCount { get; private set; }

        public SoftswitchKernel SSK
        {
            get
            {
                return _ssk;
            }
        }


        /// <summary>
        /// Lets callers test for the gateway without hitting the exception that MG throws.
        /// </summary>
        public bool MgIsCreated
        {
            get { return _mg != null; }
        }

        public IMediaGateway MG
        {
            get
            {
                if (_mg == null)
                    throw new InvalidOperationException("media gateway is not created");
                return _mg;
            }
        }

        /// <summary>
        /// Assigned only when SIP is enabled; otherwise it stays null, which ApplySettings checks
        /// for.
        /// </summary>
        public readonly RegisterAuthServer RegisterServer;


        #region Outbound registration

        private RegisterClients _registerClients;
        /// <summary>
        /// The backing field is set in AfterCreatedMediaGateway and cleared in Dispose, so this
        /// throws before gateway creation and after disposal.
        /// </summary>
        public RegisterClients RegisterClients
        {
            get
            {
                if (_registerClients == null)
                    throw new InvalidOperationException("RegisterClients object is not created");
                return _registerClients;
            }
        }
        #endregion

        /// <summary>
        /// Keeps the construction error so the FaxServer getter can report why the module is
        /// missing.
        /// </summary>
        private string _faxServerInitializationError;
        private FaxModule _faxServer;
        public FaxModule FaxServer
        {
            get
            {
                // Also throws, with an empty reason, if the fax module was never attempted.
                if (_faxServer == null)
                    throw new Exception("T.38 fax library initialization failed: " + _faxServerInitializationError);
                return _faxServer;
            }
        }

        /// <summary>
        /// A failed fax library is logged and swallowed so media gateway initialization continues
        /// without fax support.
        /// </summary>
        private void ConnectToFaxServer()
        {
            try
            {
                _faxServer = new FaxModule();
            }
            catch (Exception e)
            {
                Logs.WriteToLog(LogModule.fax, null, LogLevel.Warning, "initialize T.38 library: {0}", e.Message);
                _faxServerInitializationError = e.Message;
                _faxServer = null;
            }
        }

        /// <summary>
        /// These thresholds are cached by CacheSettings and refreshed each second, so settings
        /// changes take effect without a restart.
        /// </summary>
        private int _sipThreadMaxQueueCountToRejectNewCall;
        private double _sipThreadMaxQueueDelayMsToRejectNewCall;
        private double _sipThreadMaxQueueDelayMsToBlockNewDialerCampaignCall;
        /// <summary>
        /// Null means there is no registration rate limit.
        /// </summary>
        private double? _maxRegistrationsPerSecond;

        public void AssertSufficientResources()
        {
            if (StaticObjects.Processor == null)
            {
                throw new InvalidOperationException();
            }
            // Either condition rejects the call. With defaults of 30000 and 2500 ms, a queue of
            // 30001 throws, and so does a queue of 500 with a 2600 ms delay.
            if (StaticObjects.Processor.QueueCount > _sipThreadMaxQueueCountToRejectNewCall || StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > _sipThreadMaxQueueDelayMsToRejectNewCall)
            {
                throw new InsufficientResourcesException(string.Format("insufficient resources (processor queue count = {0}, delay = {1}). please decrease number of calls per second or optimize (tune) settings, read FAQ on our website", StaticObjects.Processor.QueueCount, StaticObjects.Processor.LastActionDelayTime));
            }
            // The pending REGISTER count is maintained only in the SIP tester product; elsewhere
            // it stays zero and this check never fires.
            if (_pendingRegisterRequestsCount > 10000)
            {
                throw new InsufficientResourcesException(string.Format("too many pending REGISTER requests: {0} is greater than {1}", _pendingRegisterRequestsCount, 10000));
            }
        }

        public void AssertSufficientResourcesToStartAnnouncement()
        {
            if (StaticObjects.Processor == null)
            {
                throw new InvalidOperationException();
            }
            // Uses the same two thresholds as AssertSufficientResources but ignores pending
            // REGISTER requests.
            if (StaticObjects.Processor.QueueCount > _sipThreadMaxQueueCountToRejectNewCall || StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > _sipThreadMaxQueueDelayMsToRejectNewCall)
            {
                throw new InsufficientResourcesException(string.Format("insufficient resources to start announcement (processor queue count = {0}, delay = {1})", StaticObjects.Processor.QueueCount, StaticObjects.Processor.LastActionDelayTime));
            }
        }

        /// <summary>
        /// Logs and returns false instead of throwing, and blocks only when both limits are
        /// exceeded. With the default 1000 ms, a queue of 50 with a 5000 ms delay returns true,
        /// while a queue of 150 with a 1200 ms delay returns false.
        /// </summary>
        public bool SufficientResourcesToMakeNewCallForDialerCampaign()
        {
            if (StaticObjects.Processor == null)
            {
                throw new InvalidOperationException();
            }
            if (StaticObjects.Processor.QueueCount > 100)
            {
                if (StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > _sipThreadMaxQueueDelayMsToBlockNewDialerCampaignCall)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "insufficient resources to make call for dialer campaign: processor queue count = {0}, delay = {1}", StaticObjects.Processor.QueueCount, StaticObjects.Processor.LastActionDelayTime);
                    return false;
                }
            }
            return true;
        }

        public readonly Random Random = new Random();

        /// <summary>
        /// The per-second rates of these counters decay through OnTimePassed, which HandleSIPEvents
        /// calls with the real elapsed time.
        /// </summary>
        public readonly EventsCounter _incomingCallsCounter = new EventsCounter();
        public readonly EventsCounter _outgoingCallsCounter = new EventsCounter();
        public readonly EventsCounter _uacRegistrationsCounter = new EventsCounter();

        public bool MaxRegisterRequestsPerSecondIsReached()
        {
            if(_maxRegistrationsPerSecond == null)
            {
                return false;
            }
            // Compares the one-second registration rate with the limit; for example, 12
            // registrations per second against a limit of 10 returns true.
            return _uacRegistrationsCounter.EventsCountPerSecond1s > _maxRegistrationsPerSecond.Value;
        }

        public double? MaxRegistrationsPerSecond
        {
            get
            {
                return _maxRegistrationsPerSecond;
            }
            set
            {
                _maxRegistrationsPerSecond = value;

                // The setter also persists the value. Null is saved as an empty string, and
                // numbers are written with en-US formatting so 2.5 is stored as "2.5" whatever the
                // system locale.
                StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.MaxRegistrationsPerSecond, _maxRegistrationsPerSecond == null ? "" : _maxRegistrationsPerSecond.Value.ToString(StaticObjects.CultureInfoEnUs));
            }
        }

        /// <summary>
        /// Static, so the count is shared by all instances. It rises on each sent REGISTER and
        /// falls on each response.
        /// </summary>
        private static int _pendingRegisterRequestsCount;

        public void OnSentRegisterRequest()
        {
            if (ProductInfo.ProductIsSeldalixSipTester)
            {
                _pendingRegisterRequestsCount++;
                _uacRegistrationsCounter.OnEventOccured();
            }
        }

        public void OnReceivedRegisterResponse()
        {
            if (ProductInfo.ProductIsSeldalixSipTester)
            {
                _pendingRegisterRequestsCount--;
            }
        }

        readonly private Stopwatch _stopwatch = Stopwatch.StartNew();

        public SipModule(SoftswitchKernel ssk, MainViewModel gui)
        {
            // Only gui is checked; a null ssk is stored as is.
            if (gui == null)
            {
                throw new ArgumentNullException();
            }
            _gui = gui;
            _ssk = ssk;

            // With SIP disabled the constructor stops here, leaving RegisterServer null and the
            // thresholds at zero.
            if (!ProductInfo.EnableSip)
            {
                return;
            }

            // Assigning through the property also writes the loaded value back to settings.
            MaxRegistrationsPerSecond = StaticObjects.GetSettingsDoubleValueNullable(SettingsNames.MaxRegistrationsPerSecond);

            CacheSettings();

            RegisterServer = new RegisterAuthServer(_ssk);
            try
            {
                // Runs in the constructor, before BeginInitialize creates the gateway. A failure
                // is only logged.
                Environment.SetEnvironmentVariable("OANOCACHE", "1", EnvironmentVariableTarget.Process);
            }
            catch (Exception e)
            {
                Logs.OnException(e, this, "setting OANOCACHE environment variable", true);
            }
        }

        private void CacheSettings()
        {
            _sipThreadMaxQueueCountToRejectNewCall = StaticObjects.GetSettingsIntValue(SettingsNames.SipThreadMaxQueueCountToRejectNewCall, 30000);
            _sipThreadMaxQueueDelayMsToRejectNewCall = StaticObjects.GetSettingsIntValue(SettingsNames.SipThreadMaxQueueDelayMsToRejectNewCall, 2500);
            _sipThreadMaxQueueDelayMsToBlockNewDialerCampaignCall = StaticObjects.GetSettingsIntValue(SettingsNames.SipThreadMaxQueueDelayMsToBlockNewDialerCampaignCall, 1000);
        }

        /// <summary>
        /// Subscribed in BeginInitialize, but does nothing until the gateway exists. The liveness
        /// reports bracket the work, so a stall inside it shows between the two markers.
        /// </summary>
        private void OnTimer1s()
        {
            if (_mg == null)
            {
                return;
            }

            try
            {
                StaticObjects.ReportMainThreadIsAlive("sm177");

                RegisterServer.OnTimer();

                CacheSettings();

                StaticObjects.ReportMainThreadIsAlive("sm179");
            }
            catch (Exception e)
            {
                Logs.OnException(e, this, null, true);
            }
        }


        /// <summary>
        /// Tears down in a fixed order: register clients, then the fax module, then the gateway.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_registerClients != null)
                {
                    _registerClients.Dispose();
                    _registerClients = null;
                }

                if (_faxServer != null)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "destroying fax server...");
                    _faxServer.Dispose();
                    _faxServer = null;
                }

                if (_mg != null)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "destroying media gateway...");

                    StaticObjects.ReportMainThreadIsAlive("sm217destroying");

                    StaticObjects.SendDemoEvent("trace", "destroying media gateway...");

                    try
                    {
                        // Cleared before Destroy so liveness reports are no longer forwarded to a
                        // gateway being destroyed.
                        StaticObjects.OnMainThreadIsAlive = null;

                        _mg.Destroy();

                        // ReleaseComObject is called only when the gateway is a COM wrapper. If
                        // Destroy throws a COMException, _mg is left set.
                        if (Marshal.IsComObject(_mg)) Marshal.ReleaseComObject(_mg);
                        _mg = null;
                    }
                    catch (COMException e)
                    {
                        Logs.OnException(e, null, "destroying MediaGateway", true);
                    }

                    StaticObjects.SendDemoEvent("trace", "destroyed media gateway...");

                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "destroyed media gateway");

                    StaticObjects.ReportMainThreadIsAlive("sm231");
                }
            }
            catch (Exception e)
            {
                Logs.OnException(e, null, "destroying SipModule", true);
            }
        }

        /// <summary>
        /// Either object may be absent: RegisterServer when SIP is disabled, and _registerClients
        /// before gateway creation or after Dispose.
        /// </summary>
        public void ApplySettings()
        {
            if (RegisterServer != null)
            {
                RegisterServer.LoadPasswordsFromSettings();
            }
            if (_registerClients != null)
            {
                _registerClients.ApplySettings(StaticObjects.XmlSettingsDocument_readonly.Root);
            }
        }

        private IMediaGateway _mg;
        private readonly SoftswitchKernel _ssk;

        /// <summary>
        /// Requires a created gateway. It copies the parallel-call limit to the GUI for display.
        /// </summary>
        internal void GetMaxConcurrentCallsValues()
        {
            MaxParallelCallsCount = _mg.GetMaxParallelCallsCount();
            MaxCreatedAndReceivedCallsCount = _mg.GetMaxReceivedAndCreatedCallsCount();
            _gui.LicensedMaxNumberOfParallelCallsInt = MaxParallelCallsCount;
        }

        #region calls received from media gateway

        void IMediaGatewayController.OnCreatedSession_UAS(ISIPUserAgent sipUA, ISDPAgent remoteSDPAgent, string fromURI, string callerIpAddress, string calledIpAddress, string toURI, string remoteContactURI, IMessageHeaders headers, string authUserName, string callId, out ISIPUserAgentManager sipUAManager, out ISDPAgent localSDPAgent, out string name)
        {
            StaticObjects.ReportMainThreadIsAlive("sm408");

            // SipCall fills in all three out values. The incoming counter is incremented only if
            // call creation returns without throwing.
            SipCall.CreateCallOnInviteUAS(_ssk, sipUA, remoteSDPAgent, fromURI, callerIpAddress, calledIpAddress, toURI, remoteContactURI, callId, headers, authUserName, out sipUAManager, out localSDPAgent, out name);

            _incomingCallsCounter.OnEventOccured();
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.ssk, "incoming calls", LogLevel.Trace, _incomingCallsCounter.Report);
            }

            StaticObjects.ReportMainThreadIsAlive("sm412");
        }

        void IMediaGatewayController.OnError(string message)
        {
            _ssk.PostErrorToDeveloperAndMainViewModel("MG", message);
        }

        /// <summary>
        /// A snapshot of one SIP message in either direction; rxOrTx is true for received and false
        /// for transmitted.
        /// </summary>
        [ComVisible(false)]
        public struct Message
        {
            public DateTime time;
            public bool rxOrTx;
            public string message;
            public string messageInfo;
            public int remotePort;
            public string remoteHost;
            public string callId;
            public string lineStr;
            public string method;
            public int statusCode;
            public bool requestOrResponse;
        }

        Firewall Firewall
        {
            get
            {
                return _gui.FirewallInternal;
            }
        }

        bool IMediaGatewayController.OnReceivedSipMessage(string message, string messageInfo, string fromHost, int fromPort, string callId, string lineStr, string method, int statusCode, bool requestOrResponse)
        {
            if (Logs.LogLevel_flag_info)
            {
                Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Info, ">>> RX {0} from {1}:{2}:\n{3}>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>end message>>>>>", messageInfo, fromHost, fromPort, message);
            }
            var msg = new Message
            {
                time = _gui.DateTimeNowNonInterrupted,
                rxOrTx = true,
                callId = callId,
                message = message,
                messageInfo = messageInfo,
                method = method,
                lineStr = lineStr,
                remoteHost = fromHost,
                remotePort = fromPort,
                requestOrResponse = requestOrResponse,
                statusCode = statusCode
            };
            // A false result goes back to the gateway, and the rejected message is not shown in
            // the GUI.
            if (!Firewall.OnReceivedSipMessage(msg))
            {
                return false;
            }
            _gui.OnReceivedOrTransmittedSipMessage(msg);
            return true;
        }

        void IMediaGatewayController.OnTransmittedSipMessage(string message, string messageInfo, string toHost, int toPort, string callId, string lineStr, string method, int statusCode, bool requestOrResponse)
        {
            if (Logs.LogLevel_flag_info)
            {
                Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Info, "<<< TX {0} to {1}:{2}:\n{3}<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<end message<<<<<", messageInfo, toHost, toPort, message);
            }
            var msg = new Message
            {
                time = _gui.DateTimeNowNonInterrupted,
                rxOrTx = false,
                callId = callId,
                message = message,
                messageInfo = messageInfo,
                method = method,
                lineStr = lineStr,
                remoteHost = toHost,
                remotePort = toPort,
                requestOrResponse = requestOrResponse,
                statusCode = statusCode
            };
            // Transmitted messages cannot be blocked: the firewall is only informed, and the GUI
            // always receives them.
            Firewall.OnTransmittedSipMessage(msg);
            _gui.OnReceivedOrTransmittedSipMessage(msg);
        }

        void IMediaGatewayController.OnProcessedReceivedSipRequestWithError(string message, string messageInfo, string fromHost, int fromPort, string method)
        {
            Firewall.OnProcessedReceivedSipRequestWithError(message, messageInfo, fromHost, fromPort, method);
        }


        #endregion

        #region notifications to media gateway

        void IMediaGatewayController.WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel)
        {
            Logs.Log.Write(Logs._moduleNames[module], objectName, message, logLevel);
        }

        LogLevel IMediaGatewayController.GetLogLevel()
        {
            return Logs.Log.Level;
        }

        void IMediaGatewayController.SDM(string eventType, string eventTypeData)
        {
            StaticObjects.SendDemoEvent(eventType, eventTypeData);
        }

        string IMediaGatewayController.D(string s)
        {
            return StaticObjects.DecryptDemoEventMessage(s);
        }

        string IMediaGatewayController.E(string s)
        {
            return StaticObjects.EncryptDemoEventMessage(s);
        }

        /// <summary>
        /// Loads an RSA public key from XML and checks that s, a base64 signature, signs the ASCII
        /// bytes of d with SHA-1. It returns 1 on success and 0 otherwise; malformed key XML or
        /// base64 throws instead.
        /// </summary>
        int IMediaGatewayController.V(string pk, string d, string s)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(pk);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(d), new SHA1CryptoServiceProvider(), Convert.FromBase64String(s)))
            {
                return 0;
            }
            return 1;
        }

        void IMediaGatewayController.LW()
        {
            _ssk.MainViewModel.OnLimitedLicenseByHighNumberOfCalls();
        }

        void IMediaGatewayController.GetDateTimeNowUtc(out DateTime now)
        {
            now = _ssk.DateTimeUtcNow;
        }

        void IMediaGatewayController.OnD()
        {
            _ssk.MainViewModel.OnDeactivatedLicense();
        }

        #endregion

        /// <summary>
        /// Gateway creation runs synchronously. The one-second timer is hooked up afterwards, even
        /// when creation failed and a retry was only enqueued.
        /// </summary>
        public void BeginInitialize(Action initializedSuccessfullyCallback)
        {
            CreateMediaGatewaySync(initializedSuccessfullyCallback);
            StaticObjects.Processor.TimerOn1s += OnTimer1s;
        }


        private void CreateMediaGatewaySync(Action initializedSuccessfullyCallback)
        {
            // The SMS tester product never creates a gateway and reports success immediately; its
            // event loop then drives only the kernel timer.
            if (ProductInfo.ProductIsSeldalixSmsTester)
            {
                initializedSuccessfullyCallback();
                EnqueueHandleSIPEventsIfNotTerminated();
                if (AvailabilityChanged != null)
                {
                    AvailabilityChanged(true);
                }
                return;
            }

            try
            {
                var ssk = (IMediaGatewayController)this;

                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "creating IMediaGateway with IMediaGatewayController = {0}",
                    ssk);

                // Passes this object as the controller, so every callback in this class is invoked
                // by the gateway it creates.
                _mg = MediaGatewayDLL.CreateMediaGateway(ssk, RegisterServer, StaticObjects.DefaultSettings, _gui.DontRetryToOpenLocalSipPort);

                if (ProductInfo.ProductIsSeldalixSipTester)
                {
                    if (MediaGatewayDLL.SecurityFeaturesEnabled)
                    {
                        SplashScreen.OnSecurityFeaturesEnabled_SipThread();
                    }
                }

                // From here on, liveness reports are forwarded to the gateway until Dispose clears
                // the hook.
                StaticObjects.OnMainThreadIsAlive = InvokeMgReportMainThreadIsAlive;
                                    
                GetMaxConcurrentCallsValues();

                try
                {
                    // Sound card errors are caught locally, so a bad audio configuration does not
                    // fail gateway creation.
                    var soundCardModuleIsSelected = StaticObjects.GetSettingsIntValue(SettingsNames.EnableSoundCardModule, 0) != 0;
                    if (soundCardModuleIsSelected)
                    {
                        // sound card module work only in 'normal' operation mode
                        if (StaticObjects.GetSettingsIntValue(SettingsNames.EnableLightweightMediaProcessing, 0) != 0 ||
                            StaticObjects.GetSettingsIntValue(SettingsNames.EnableWinpcapRtpSender, 0) != 0)
                        {
                            throw new Exception("Sound card module can work only in 'normal' operation mode");
                        }
                        _mg.EnableAudioDevice(true);
                    }
                }
                catch (Exception e)
                {
                    Logs.OnException(e, null, "initializing audio device module", true);
                }
            }
            catch (InvalidDllVersionException e)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "cannot create media gateway: {0}", e);
                StaticObjects.SendDemoEvent("error", "installation is corrupt: " + e.ToString());
                // A version mismatch is not retried; the GUI is told the installation is corrupt.
                _gui.OnInstallationIsCorrupt();
                return;
            }
            catch (COMException e)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "cannot create media gateway: {0}", e.Message);

                if (e.ErrorCode == -16012033 && _gui != null)
                {
                    // For this error code the GUI is asked for a new SIP port, with 5060 as the
                    // fallback. The chosen port is saved on the processor and creation is retried
                    // there. The retry runs even if saving fails.
                    _gui.OnCantOpenPort(StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060), newPort => StaticObjects.Processor.Enqueue(() =>
                    {
                        try
                        {
                            StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LocalSIPPort, newPort.ToString());
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, this, "saving settings after selected new sip port", true);
                        }
                        CreateMediaGatewaySync(initializedSuccessfullyCallback);
                    }));
                }
                else if (e.ErrorCode == -16012037 && _gui != null && _gui.LauncherType == LauncherType.SIP)
                {
                    _gui.OnNoRtpNetworkInterfaces();
                }
                else if (e.ErrorCode == -16012031 && _gui != null)
                {
                    _gui.OnBadLicenseKey();
                }
                else
                {
                    // Any other COM error schedules another attempt on the processor, with the
                    // same callback.
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "trying again...");
                    StaticObjects.Processor.Enqueue(() =>
                    {
                        CreateMediaGatewaySync(initializedSuccessfullyCallback);
                    });
                }
                return;
            }
            // Success path order: fax and register clients first, then the event loop, then the
            // caller's callback, then availability.
            AfterCreatedMediaGateway();
            EnqueueHandleSIPEventsIfNotTerminated();
            initializedSuccessfullyCallback();

            if (AvailabilityChanged != null)
            {
                AvailabilityChanged(true);
            }
        }

        void InvokeMgReportMainThreadIsAlive(string description)
        {
            _mg.ReportMainThreadIsAlive(description);
        }

        void AfterCreatedMediaGateway()
        {
            ConnectToFaxServer();

            _registerClients = new RegisterClients(this, StaticObjects.XmlSettingsDocument_readonly.Root);
        }

        void EnqueueHandleSIPEventsIfNotTerminated()
        {
            // Once the processor is disposed no more iterations are queued, which ends the
            // HandleSIPEvents loop.
            if(!StaticObjects.Processor.IsDisposed)
            {
                StaticObjects.Processor.Enqueue(HandleSIPEvents);
            }
        }
        /// <summary>
        /// Null until the first non-SMS or SMS iteration completes; the watchdog in
        /// EnqueueHandleSipEventsIfItIsBroken ignores that state.
        /// </summary>
        private TimeSpan? _lastHandleSIPEventsExitTime;

        /// <summary>
        /// Each run handles one batch and re-enqueues itself at the end, even after an exception.
        /// This makes it a loop interleaved with other processor work rather than a dedicated
        /// thread.
        /// </summary>
        private void HandleSIPEvents()
        {
            try
            {
                if (ProductInfo.ProductIsSeldalixSmsTester)
                {                   
                    var tracker1 = new DelaysTracker("_ssk.OnTimer10ms");
                    _ssk.OnTimer10ms();
                    tracker1.End(30, 250);
                    Thread.Sleep(10);
                    var now = _stopwatch.Elapsed;
                    _lastHandleSIPEventsExitTime = now;
                }
                else
                {
                    if (_mg == null)
                    {
                        // Returning here also skips the re-enqueue at the end of the method, so
                        // the loop stops while there is no gateway.
                        return;
                    }

                    var tracker2 = new DelaysTracker("_mg.HandleEvents");
                    // Passes a 10 ms wait plus the processor's current queue length and last
                    // action delay, so the gateway sees the main queue's load.
                    _mg.HandleEvents(10, StaticObjects.Processor.QueueCount, (int)StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds);

                    tracker2.End(130, 250);

                    var tracker1DelaysTracker = new DelaysTracker("_ssk.OnTimer10ms");
                    _ssk.OnTimer10ms();
                    tracker1DelaysTracker.End(30, 250);

                    var now2 = _stopwatch.Elapsed;
                    // Real elapsed time ages the rate counters. For example, a last exit at 10.000
                    // s and now at 10.015 s passes 15 ms; an unchanged reading is skipped.
                    if (_lastHandleSIPEventsExitTime != null && _lastHandleSIPEventsExitTime.Value != now2)
                    {
                        var timePassed = now2 - _lastHandleSIPEventsExitTime.Value;
                        var tracker2DelaysTracker = new DelaysTracker(".OnTimePassed() sdfw5");
                        _incomingCallsCounter.OnTimePassed(timePassed);
                        _outgoingCallsCounter.OnTimePassed(timePassed);
                        _uacRegistrationsCounter.OnTimePassed(timePassed);
                        tracker2DelaysTracker.End(30, 250);
                    }
                    _lastHandleSIPEventsExitTime = now2;
                }
            }
            catch (Exception e)
            {
                Logs.OnException(e, this, null, true);
            }
            EnqueueHandleSIPEventsIfNotTerminated();
        }

        public void EnqueueHandleSipEventsIfItIsBroken()
        {
            if (_lastHandleSIPEventsExitTime == null)
            {
                return;
            }
            // Restarts the loop if no iteration has finished for over 5 seconds. For example, a
            // last exit at 100 s checked at 106 s gives 6 > 5, so another HandleSIPEvents is
            // enqueued.
            if ((_stopwatch.Elapsed-_lastHandleSIPEventsExitTime.Value).TotalSeconds > 5)
            {
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "restored HandleSIPEvents() in EnqueueHandleSipEventsIfItIsBroken()");
                EnqueueHandleSIPEventsIfNotTerminated();
            }
        }

        public event Action<SipCall> IncomingCallCreated;

        /// <summary>
        /// Subscribers run synchronously on the caller's thread.
        /// </summary>
        public void RaiseIncomingCreated(SipCall incomingCall)
        {
            if (IncomingCallCreated != null)
            {
                IncomingCallCreated(incomingCall);
            }
        }

        /// <summary>
        /// Raised with true once initialization finishes, on both the SMS tester path and the
        /// gateway path.
        /// </summary>
        public event Action<bool> AvailabilityChanged;

        private readonly MainViewModel _gui;
    }

}
