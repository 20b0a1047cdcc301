using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.SMPP;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// The softswitch kernel (SSK): the SIP module with the engine, the current calls, the
    /// delayed events run on its 10 ms timer, the media contexts, and the softswitch entities
    /// that routing and authentication look up (tenants, originators, terminators, gateways,
    /// DIDs, price lists). SoftswitchKernelCreator creates it and starts its SIP module.
    /// </summary>
    public class SoftswitchKernel : IDisposable
    {
        public readonly MainViewModel MainViewModel;
        public readonly SipModule SipModule;
        public readonly SmppModule SmppModule;
        public readonly DelayedEvents DelayedEvents = new DelayedEvents();
        public readonly CallCenterAgents CallCenterAgents = new CallCenterAgents();

        public readonly TenantsViewModel Tenants;
        public readonly OriginatorsViewModel Originators;
        public readonly TerminatorsViewModel Terminators;
        public readonly GatewaysViewModel Gateways;
        public readonly DIDsViewModel DIDs;
        public readonly PricelistsViewModel Pricelists;

        /// <summary>
        /// CDR readers (statistics, exports) run here, away from the SIP thread.
        /// </summary>
        public readonly Processor SoftswitchCdrReaderProcessor;
        /// <summary>
        /// Writes recorded audio files, away from the SIP thread.
        /// </summary>
        public readonly Processor RecordedFileWritingProcessor;

        /// <summary>
        /// The WinPcap RTP proxy is not rebuilt: there is none, so its "fast RTP
        /// proxy" mode is not offered.
        /// </summary>
        public readonly IWinpcapRtpProxyManager WinpcapRtpProxyManager = null;

        /// <summary>
        /// Calls by SIP Call-ID, from creation until disposed.
        /// </summary>
        public readonly Dictionary<string, SipCall> SipCalls = new Dictionary<string, SipCall>();

        private int _contextsCounter;

        public SoftswitchKernel(MainViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;
            SoftswitchCdrReaderProcessor = new Processor("cdr reader", Math.Max(1, StaticObjects.GetSettingsIntValue(SettingsNames.MaxCdrReaderThreadsCount, 1)));
            RecordedFileWritingProcessor = new Processor("recorded files");

            Tenants = new TenantsViewModel();
            Originators = new OriginatorsViewModel(this);
            Terminators = new TerminatorsViewModel(this);
            Gateways = new GatewaysViewModel(this);
            DIDs = new DIDsViewModel();
            Pricelists = new PricelistsViewModel();

            SipModule = new SipModule(this, mainViewModel);
            if (ProductInfo.ProductIsSeldalixSmsTester || ProductInfo.ProductIsSeldalixSoftswitch)
                SmppModule = new SmppModule();
        }

        public DateTime DateTimeNow
        {
            get { return DateTime.Now; }
        }

        public DateTime DateTimeUtcNow
        {
            get { return DateTime.UtcNow; }
        }

        /// <summary>
        /// Media runs in the engine's lightweight mode (setting EnableLightweightMediaProcessing).
        /// </summary>
        public bool LightweightMediaProcessing
        {
            get { return StaticObjects.GetSettingsIntValue(SettingsNames.EnableLightweightMediaProcessing, 0) != 0; }
        }

        public List<SipCall> Calls
        {
            get
            {
                lock (SipCalls)
                    return SipCalls.Values.ToList();
            }
        }

        public int CallsCount
        {
            get
            {
                lock (SipCalls)
                    return SipCalls.Count;
            }
        }

        internal void OnCallCreated(SipCall call)
        {
            lock (SipCalls)
                SipCalls[call.SipCallId] = call;
        }

        internal void OnCallDisposed(SipCall call)
        {
            lock (SipCalls)
            {
                SipCall c;
                if (SipCalls.TryGetValue(call.SipCallId, out c) && c == call)
                    SipCalls.Remove(call.SipCallId);
            }
        }

        /// <summary>
        /// A new media context (conference) with the next id.
        /// </summary>
        public Context CreateContextInternal()
        {
            return new Context(Interlocked.Increment(ref _contextsCounter), this);
        }

        private int _lastSmppTimer1sSecond;
        private int _lastMaxAnsweredTimeTick;

        /// <summary>
        /// Called by the SIP module's event loop about every 10 ms: runs the delayed events that
        /// are due, the CallXML sessions' max answered time checks, and the SMPP module's 10 ms and
        /// (once a second) 1 s timers.
        /// </summary>
        public void OnTimer10ms()
        {
            DelayedEvents.Execute();
            // <call maxansweredtime>: each session checks its timer, every 100 ms
            int tick100ms = Environment.TickCount / 100;
            if (tick100ms != _lastMaxAnsweredTimeTick)
            {
                _lastMaxAnsweredTimeTick = tick100ms;
                foreach (var call in Calls)
                    call.CallXmlSession?.RaiseMaxAnsweredTimeHandler_IfNeeded();
            }
            if (SmppModule != null)
            {
                SmppModule.OnTimer10ms_sskThread();
                int second = Environment.TickCount / 1000;
                if (second != _lastSmppTimer1sSecond)
                {
                    _lastSmppTimer1sSecond = second;
                    SmppModule.OnTimer1s_sskThread();
                }
            }
        }

        /// <summary>
        /// An error that a part of the kernel (e.g. the engine, "MG") reports: logged as an error
        /// and sent with the demo events.
        /// </summary>
        public void PostErrorToDeveloperAndMainViewModel(string source, string message)
        {
            Logs.WriteToLog(LogModule.ssk, source, LogLevel.Error, "{0}: {1}", source, message);
            StaticObjects.SendDemoEvent("error", source + ": " + message);
        }

        public void Dispose()
        {
            foreach (var call in Calls)
                call.DisposeOnInternalCause(StatusCode.ServiceUnavailable, "shutting down");
            SipModule.Dispose();
            Gateways.Dispose();
            if (SmppModule != null)
                SmppModule.Dispose();
            SoftswitchCdrReaderProcessor.Dispose();
            RecordedFileWritingProcessor.Dispose();
        }
    }

    /// <summary>
    /// SIP credentials of the call centre agents, that the registrar accepts besides the
    /// settings' users (RegisterAuthServer.GetUserPassword).
    /// </summary>
    public class CallCenterAgents
    {
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();

        public void SetUserPassword(string user, string password)
        {
            lock (_passwords)
                _passwords[user] = password;
        }

        public bool TryGetUserPassword(string user, out string password)
        {
            lock (_passwords)
                return _passwords.TryGetValue(user, out password);
        }
    }
}
