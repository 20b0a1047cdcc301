using System;
using System.Collections.Generic;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// A SIP call leg of the softswitch kernel (SSK): the engine's SIP session (ISIPUserAgent) and
    /// the call's routing, billing and CallXML links. The kernel lists it in SSK.SipCalls from
    /// creation until it is disposed; disposing raises Disposed once (and DisposedByRemoteSide
    /// first when the remote side ended the call).
    /// Signalling and media (answer, DTMF, announcements, RTP statistics) are done by the engine
    /// (IMediaGateway): the call is the manager of its SIP session and the event handler of its
    /// RTP termination. Text to speech, fax, audio verification and signal detection are not
    /// available in the engine stand-in.
    /// </summary>
    public class SipCall : ISIPUserAgentManager, ILocalRTPTermEventHandler
    {
        public class RoutingBillingLogMessage
        {
            public LogLevel Level;
            public DateTime Time;
            public string Message;
        }

        public readonly SoftswitchKernel SSK;
        public readonly string SipCallId;
        /// <summary>
        /// True for a call that this side created (UAC), false for a received one (UAS).
        /// </summary>
        public readonly bool OutgoingOrIncoming;
        public readonly SipCallUri CallerId;
        public readonly SipCallUri CalledId;
        public readonly string CallerIpAddress;
        public readonly MessageHeaders RemoteHeaders;
        /// <summary>
        /// The headers of the INVITE of an incoming call (empty for an outgoing one).
        /// </summary>
        public readonly MessageHeaders IncomingCallRequestHeaders;
        /// <summary>
        /// The digest user that authenticated the INVITE of an incoming call, if it was challenged.
        /// </summary>
        public string AuthorizedUserNameOfIncomingCall { get; protected set; }
        /// <summary>
        /// The caller ID is a user of the settings' UAS credentials (an extension of this switch).
        /// </summary>
        public bool CallerIdIsDefinedInUasCredentialsSettings { get; protected set; }
        /// <summary>
        /// The call's SIP transport is TLS or TCP (not UDP).
        /// </summary>
        public bool TransportIsTlsOrTcp { get; protected set; }
        /// <summary>
        /// A provisional response (1xx) was received for this outgoing call.
        /// </summary>
        public bool ReceivedProvisionalResponseP { get; private set; }
        /// <summary>
        /// The call's row in the calls list and CDR, set by the view model that shows it.
        /// </summary>
        public CallViewModel CallViewModel;
        public string[] RemoteSdpAttributes { get; protected set; }
        public string IncomingCallRedirectedNumber { get; protected set; }
        public string LocalContactHeader { get; protected set; }
        public bool RtpIsDisabled { get; protected set; }

        protected ISIPUserAgent _sipUA;

        // routing and billing
        public OriginatorViewModel Originator;
        public AuthUserCredential AuthorizedCredential;
        public AuthUserCredential DestinationOriginatorAccountForVoipCall;
        public bool DestinationOriginatorAccountForVoipCall_DontChangeCLD;
        public PricelistRateViewModel OriginatorRate;
        public PricelistRateViewModel TerminatorRate;
        public RoutingGroupItemViewModel RoutingGroupItem;
        public TerminatorViewModel Terminator;
        public string CalledIdWithOriginatorTranslations;
        public bool BlockedByFilter;
        public string DestinationResourceId;
        public DialerCampaignViewModel DialerCampaign;
        public JobViewModel Job;
        public CallXmlSession CallXmlSession;

        public InprocessPoint _proxyInprocessPoint;

        readonly List<RoutingBillingLogMessage> _routingBillingLog = new List<RoutingBillingLogMessage>();
        readonly List<Context> _contexts = new List<Context>();

        /// <summary>
        /// Handlers of received DTMF digits, called in the order added.
        /// </summary>
        public readonly List<Func<string, bool>> DtmfEventHandlers = new List<Func<string, bool>>();

        public event Action Disposed;
        public event Action DisposedByRemoteSide;
        public event Action<string> SipInfoReceived;
        public event Action<string, string, IReferee> OnTransfer;
        public event Action<IMessageHeaders> ReInviteReceived;
        public event Action<StatusCode, IMessageHeaders> ReceivedProvisionalResponse;
        public event Action<DateTime> InitialSignalDetected;
        public event Action IdleMediaDetected;
        public event LocalEventHandler OutgoingCallAnswered;

        protected SipCall(SoftswitchKernel ssk, string sipCallId, bool outgoingOrIncoming, SipCallUri callerId, SipCallUri calledId, string callerIpAddress, MessageHeaders remoteHeaders)
        {
            SSK = ssk;
            SipCallId = sipCallId;
            OutgoingOrIncoming = outgoingOrIncoming;
            CallerId = callerId;
            CalledId = calledId;
            CalledIdWithOriginatorTranslations = calledId.User;
            CallerIpAddress = callerIpAddress;
            RemoteHeaders = remoteHeaders;
            IncomingCallRequestHeaders = outgoingOrIncoming || remoteHeaders == null ? new MessageHeaders() : remoteHeaders;
            InviteSessionState = SessionState.Null;
            CallViewModel = new CallViewModel(this, ssk.MainViewModel) { Direction = outgoingOrIncoming ? "out" : "in", CallId = sipCallId, CallerId = callerId.User,
                CallerDisplayName = callerId.DisplayName, CalledId = calledId.User, CalledIdOrig = calledId.User, CallerIpAddress = callerIpAddress };
            ssk.OnCallCreated(this);
        }

        public override string ToString()
        {
            return string.Format("call {0}", SipCallId);
        }

        #region state

        public SessionState InviteSessionState { get; protected set; }

        public bool IsDisposed { get; private set; }

        public bool IsDisposedByRemoteSide { get; private set; }

        public DateTime? DateAnswered { get; protected set; }

        /// <summary>
        /// When the call was answered, in the kernel's time (DateTimeNow); null while unanswered.
        /// </summary>
        public DateTime? DateAnsweredSskCpuTime
        {
            get { return DateAnswered; }
        }

        public bool CallIsAnswered
        {
            get { return DateAnswered != null; }
        }

        public TimeSpan? AnsweredDuration
        {
            get { return DateAnswered == null ? (TimeSpan?)null : SSK.DateTimeNow - DateAnswered.Value; }
        }

        public StatusCode SipReleaseCause { get; private set; }

        public void AssertIsNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(ToString(), "call is disposed");
        }

        /// <summary>
        /// Ends the SIP session with the status (a final response for an unanswered incoming call,
        /// CANCEL or BYE otherwise) and disposes the call.
        /// </summary>
        public void TerminateSipSessionAndDispose(StatusCode status = StatusCode.OK)
        {
            DisposeOnInternalCause(status, null);
        }

        /// <summary>
        /// Releases the call (status null: a normal release; an unanswered outgoing call is cancelled,
        /// 487) and disposes it.
        /// </summary>
        public void ReleaseAndDispose(StatusCode? status = null)
        {
            DisposeOnInternalCause(status ?? (OutgoingOrIncoming && DateAnswered == null ? StatusCode.RequestTerminated : StatusCode.OK), null);
        }

        public void Dispose()
        {
            ReleaseAndDispose();
        }

        public void DisposeOnInternalCause(StatusCode status, string causeText = null)
        {
            if (IsDisposed)
                return;
            if (_sipUA != null)
            {
                try
                {
                    _sipUA.EndSession(status, causeText, null);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "ending SIP session", false);
                }
            }
            DisposeInternal(status, false);
        }

        /// <summary>
        /// The engine reports that the remote side ended the session.
        /// </summary>
        protected void OnDisposedByRemoteSide(StatusCode status)
        {
            DisposeInternal(status, true);
        }

        void DisposeInternal(StatusCode status, bool byRemoteSide)
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            IsDisposedByRemoteSide = byRemoteSide;
            SipReleaseCause = status;
            InviteSessionState = SessionState.Disposed;
            Context.BeginRemoveTermFromContextsOnDispose(this, _contexts);
            SSK.OnCallDisposed(this);
            var cvm = CallViewModel;
            cvm.DateAnswered = DateAnswered;
            cvm.CallAnswerDelay = DateAnswered - cvm.DateCreated;
            cvm.DateDestroyed = SSK.DateTimeNow;
            cvm.AnsweredDuration = AnsweredDuration;
            if (cvm.AnsweredDuration != null)
            {
                // Billing of an answered call by the originator's (tariff) and the terminator's rate.
                if (OriginatorRate != null)
                {
                    cvm.BilledRatePerMinute = OriginatorRate.RatePerMinuteNow ?? 0m;
                    cvm.BilledDurationInMinutes = PricelistRateViewModel.GetBilledDurationS(cvm.AnsweredDuration.Value, OriginatorRate) / 60m;
                }
                if (TerminatorRate != null)
                {
                    cvm.TerminatorRatePerMinute = TerminatorRate.RatePerMinuteNow ?? 0m;
                    cvm.BilledTerminatorDurationInMinutes2 = PricelistRateViewModel.GetBilledDurationS(cvm.AnsweredDuration.Value, TerminatorRate) / 60m;
                }
            }
            cvm.SipCallReleaseCause = status;
            cvm.ReleasedBy = byRemoteSide ? "remote" : "local";
            if (_localSdpAgent != null && _localSdpAgent.RtpTerm.Codec != PayloadType.Unknown)
                cvm.PayloadType = _localSdpAgent.RtpTerm.Codec;
            if (SSK.MainViewModel.EnableCallMeasurements)
                cvm.UpdateGui_OnTimer_OrWhenDestroyedAndMeasured_SskManagedCall(null, null, _localSdpAgent != null ? _localSdpAgent.RtpTerm.GetInfo() : (RtpTermInfo?)null, null, null, null, SSK.CallsCount, true);
            SSK.MainViewModel.Cdr.AddDestroyedCall(cvm);
            try
            {
                if (byRemoteSide && DisposedByRemoteSide != null)
                    DisposedByRemoteSide();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "DisposedByRemoteSide handler", true);
            }
            try
            {
                if (Disposed != null)
                    Disposed();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "Disposed handler", true);
            }
        }

        #endregion

        #region routing and billing log

        /// <summary>
        /// The routing and billing decisions taken for this call, shown on the call's web page
        /// and written to the debug log.
        /// </summary>
        public List<RoutingBillingLogMessage> RoutingBillingLog
        {
            get
            {
                lock (_routingBillingLog)
                    return new List<RoutingBillingLogMessage>(_routingBillingLog);
            }
        }

        public void WriteToRoutingBillingLog(string format, params object[] args)
        {
            AddRoutingBillingLogMessage(LogLevel.Info, format, args);
        }

        public void WriteErrorToRoutingBillingLog(string format, params object[] args)
        {
            AddRoutingBillingLogMessage(LogLevel.Error, format, args);
        }

        void AddRoutingBillingLogMessage(LogLevel level, string format, object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (_routingBillingLog)
                _routingBillingLog.Add(new RoutingBillingLogMessage { Level = level, Time = SSK.DateTimeNow, Message = message });
            if (level == LogLevel.Error || Logs.LogLevel_flag_debug)
                Logs.WriteToLog(LogModule.ssk, this, level == LogLevel.Error ? LogLevel.Warning : LogLevel.Debug, "routing/billing: {0}", message);
        }

        #endregion

        #region raised by the engine's session

        protected void RaiseReceivedDtmf(string digit)
        {
            foreach (var h in DtmfEventHandlers.ToArray())
                h(digit);
        }

        protected void RaiseSipInfoReceived(string info)
        {
            if (SipInfoReceived != null) SipInfoReceived(info);
        }

        protected void RaiseTransfer(string referTo, string referBy, IReferee referee)
        {
            if (OnTransfer != null) OnTransfer(referTo, referBy, referee);
        }

        protected void RaiseReInviteReceived(IMessageHeaders headers)
        {
            if (ReInviteReceived != null) ReInviteReceived(headers);
        }

        protected void RaiseReceivedProvisionalResponse(StatusCode status, IMessageHeaders headers)
        {
            ReceivedProvisionalResponseP = true;
            // the CDR's delays: from the call's creation to the first 100, 180, 183 (and 180 or 183)
            var cvm = CallViewModel;
            TimeSpan delay = _sinceCreated.Elapsed;
            if ((int)status == 100 && cvm.CallTryingDelay == null) cvm.CallTryingDelay = delay;
            if ((int)status == 180 && cvm.CallRingingDelay == null) cvm.CallRingingDelay = delay;
            if (status == StatusCode.SessionProgress && cvm.CallSessionProgressDelay == null) cvm.CallSessionProgressDelay = delay;
            if (((int)status == 180 || status == StatusCode.SessionProgress) && cvm.CallRingingOrSessionProgressDelay == null) cvm.CallRingingOrSessionProgressDelay = delay;
            if (ReceivedProvisionalResponse != null) ReceivedProvisionalResponse(status, headers);
        }

        /// <summary>
        /// The engine reports that the remote side answered this outgoing call.
        /// </summary>
        protected void OnAnswered()
        {
            DateAnswered = SSK.DateTimeNow;
            CallViewModel.DateAnswered = DateAnswered;
            CallViewModel.CallAnswerDelay = _sinceCreated.Elapsed;
            InviteSessionState = SessionState.INCALL;
            if (OutgoingCallAnswered != null) OutgoingCallAnswered();
        }

        protected void RaiseInitialSignalDetected(DateTime dt)
        {
            if (InitialSignalDetected != null) InitialSignalDetected(dt);
        }

        protected void RaiseIdleMediaDetected()
        {
            if (IdleMediaDetected != null) IdleMediaDetected();
        }

        #endregion

        #region contexts (conferences)

        public void BeginAddToContext(Context context, MediaDirection direction)
        {
            Context.BeginAddTermToContext(SSK, this, context, direction, _contexts);
        }

        public void BeginMoveToContext(Context context, MediaDirection direction, bool disposeEmptyContext)
        {
            Context.BeginMoveTermToContext(SSK, this, context, direction, _contexts, disposeEmptyContext);
        }

        public void BeginRemoveFromContext(Context context, bool disposeEmptyContext, Action<Exception> callback)
        {
            Context.BeginRemoveTermFromContext(SSK, this, context, _contexts, disposeEmptyContext, callback);
        }

        #endregion

        #region creation

        /// <summary>
        /// Creates the call for an INVITE that the engine received and answers the engine's out
        /// parameters; raises SipModule.IncomingCallCreated.
        /// </summary>
        public static void CreateCallOnInviteUAS(SoftswitchKernel ssk, ISIPUserAgent sipUA, ISDPAgent remoteSDPAgent, string fromURI, string callerIpAddress, string calledIpAddress,
            string toURI, string remoteContactURI, string callId, IMessageHeaders headers, string authUserName,
            out ISIPUserAgentManager sipUAManager, out ISDPAgent localSDPAgent, out string name)
        {
            var call = new SipCall(ssk, callId, false, SipCallUri.ParseUri(fromURI), SipCallUri.ParseUri(toURI), callerIpAddress, new MessageHeaders(headers));
            call._sipUA = sipUA;
            call.AuthorizedUserNameOfIncomingCall = authUserName;
            call.CallerIdIsDefinedInUasCredentialsSettings = ssk.SipModule.RegisterServer.UasCredentialsFromSettings.ContainsKey(call.CallerId.User ?? "");
            var diversion = call.IncomingCallRequestHeaders["Diversion"];
            if (diversion != null)
                call.IncomingCallRedirectedNumber = SipCallUri.ParseUri(diversion).User;
            call.RemoteSdpAttributes = remoteSDPAgent != null ? remoteSDPAgent.AttributeLines : null;
            call.InviteSessionState = SessionState.Incoming;
            sipUAManager = call;
            localSDPAgent = null;
            name = call.ToString();
            try
            {
                ssk.SipModule.RaiseIncomingCreated(call);
            }
            catch (Exception)
            {
                call.DisposeInternal(StatusCode.ServiceUnavailable, false);
                throw;
            }
        }

        Action<Exception> _outgoingCallCallback;
        ISDPAgent _localSdpAgent;
        readonly System.Diagnostics.Stopwatch _sinceCreated = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Starts an outgoing call (INVITE); the callback gets null when it is answered, else the
        /// failure (SessionInitiationFailedException for a final error response). Returns null
        /// when the call could not be created, after the callback got the failure as 503.
        /// </summary>
        public static SipCall TryBeginCreateOutgoingCall(SoftswitchKernel ssk, SipCallCreationParametersCs parameters, Action<Exception> callback)
        {
            var p = parameters.SipCallCreationParametersCpp;
            var mg = ssk.SipModule.MG;
            var callId = string.IsNullOrEmpty(p.SipCallId) ? Guid.NewGuid().ToString("N") : p.SipCallId;
            var call = new SipCall(ssk, callId, true, parameters.Caller, parameters.Called, null, null);
            call.CallXmlSession = parameters.CallXmlSession;
            call.DestinationResourceId = parameters.DestinationResourceId;
            // the dialer campaign's id or the call's testId (CallXmlSession), else the CLI's TestId
            if (parameters.TestId != null)
                call.CallViewModel.TestId = parameters.TestId;
            call.RtpIsDisabled = parameters.RtpTermCreationParameters.DisableRtp;
            call.InviteSessionState = SessionState.Calling;
            call._outgoingCallCallback = callback;
            try
            {
                call._localSdpAgent = mg.CreateLocalSDPAgent(call.ToString(), parameters.RtpTermCreationParameters, call);
                if (parameters.OptionalSdpAttributeLines != null)
                    call._localSdpAgent.AttributeLines = parameters.OptionalSdpAttributeLines;
                bool viaProxy = !string.IsNullOrEmpty(p.ProxyAddress);
                var target = string.IsNullOrEmpty(p.TargetUri) ? parameters.Called : SipCallUri.ParseUri(p.TargetUri);
                call._sipUA = mg.CreateSession_UAC(call.ToString(), callId, p.FromHeaderUri, p.ToHeaderUri, p.TargetUri,
                    viaProxy ? p.ProxyAddress : target.Host, viaProxy ? p.ProxyPort : target.Port ?? 5060,
                    p.AuthUserName, p.AuthPassword, p.Headers, p.FromUser, call._localSdpAgent, call);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, call, "creating outgoing call", false);
                if (call._localSdpAgent != null)
                    call._localSdpAgent.RtpTerm.Destroy();
                call._outgoingCallCallback = null;
                call.DisposeInternal(StatusCode.ServiceUnavailable, false);
                if (callback != null)
                    callback(new SessionInitiationFailedException(StatusCode.ServiceUnavailable, exc.Message, null));
                return null;
            }
            ssk.SipModule._outgoingCallsCounter.OnEventOccured();
            return call;
        }

        /// <summary>
        /// Ends this unanswered outgoing call (CANCEL) as timed out: its creation callback gets the
        /// failure 408, as when the engine's INVITE transaction times out.
        /// </summary>
        public void FailOutgoingCallOnTimeout()
        {
            var cb = _outgoingCallCallback;
            _outgoingCallCallback = null;
            ReleaseAndDispose((StatusCode)408);
            if (cb != null) cb(new SessionInitiationFailedException((StatusCode)408, "Request Timeout", null));
        }

        #endregion

        #region engine's session events (ISIPUserAgentManager, ILocalRTPTermEventHandler)

        void ISIPUserAgentManager.OnProvisionalResponse(StatusCode status, string statusText, IMessageHeaders headers)
        {
            InviteSessionState = SessionState.Early;
            RaiseReceivedProvisionalResponse(status, new MessageHeaders(headers));
        }

        void ISIPUserAgentManager.OnConnected(IMessageHeaders headers)
        {
            if (DateAnswered != null)
                return;
            OnAnswered();
            var cb = _outgoingCallCallback;
            _outgoingCallCallback = null;
            if (cb != null) cb(null);
        }

        void ISIPUserAgentManager.OnTerminated(StatusCode status, string statusText, IMessageHeaders headers, bool byRemoteSide)
        {
            var cb = _outgoingCallCallback;
            _outgoingCallCallback = null;
            DisposeInternal(status, byRemoteSide);
            if (cb != null) cb(new SessionInitiationFailedException(status, statusText, new MessageHeaders(headers)));
        }

        void ISIPUserAgentManager.OnReceivedInfo(string body, string contentType)
        {
            RaiseSipInfoReceived(body);
        }

        void ISIPUserAgentManager.OnReceivedRefer(string referTo, string referredBy, IReferee referee)
        {
            RaiseTransfer(referTo, referredBy, referee);
        }

        void ISIPUserAgentManager.OnReceivedReInvite(IMessageHeaders headers)
        {
            RaiseReInviteReceived(headers);
        }

        void ILocalRTPTermEventHandler.OnReceivedDigit(string digit)
        {
            RaiseReceivedDtmf(digit);
        }

        void ILocalRTPTermEventHandler.OnReceivedFirstRtpPacket(string remoteAddress, int remotePort)
        {
        }

        #endregion

        #region engine operations

        ILocalRTPTerm RtpTerm
        {
            get
            {
                AssertIsNotDisposed();
                if (_localSdpAgent == null)
                    throw new InvalidOperationException("the call has no media yet");
                return _localSdpAgent.RtpTerm;
            }
        }

        /// <summary>
        /// The local SDP agent of an incoming call, created on its answer (or early media).
        /// </summary>
        void CreateLocalSdpAgentOnAnswer(string sdpAttributes, PayloadType forcedCodec, int forcedDynamicPayloadType, string localRtpAddress, bool disableRtp, int localRtpPort, int dscp)
        {
            if (_localSdpAgent != null)
                return;
            RtpIsDisabled = disableRtp;
            _localSdpAgent = SSK.SipModule.MG.CreateLocalSDPAgent(ToString(), new RtpTermCreationParameters
            {
                ForcedCodec = forcedCodec,
                ForcedDynamicPayloadType = forcedDynamicPayloadType,
                ForcedLocalRtpAddress = localRtpAddress,
                ForcedLocalRtpPort = localRtpPort,
                DisableRtp = disableRtp,
                Dscp = dscp
            }, this);
            var lines = SeldaLix.CallXml.CallXmlParameterConvertor.ToSdpAttributeLines(sdpAttributes);
            if (lines != null)
                _localSdpAgent.AttributeLines = lines;
            _sipUA.Change(_localSdpAgent, this);
        }

        public IAsyncResult BeginAnswer(string sdpAttributes, string sdpAttributes2, IMessageHeaders headers, PayloadType forcedCodec, int forcedDynamicPayloadType,
            string localRtpAddress, bool disableRtp, int localRtpPort, int dscp, string contactHeaderFormat, AsyncCallback callback)
        {
            var op = new Operation(callback, "answering {0}", this);
            try
            {
                AssertIsNotDisposed();
                CreateLocalSdpAgentOnAnswer(sdpAttributes, forcedCodec, forcedDynamicPayloadType, localRtpAddress, disableRtp, localRtpPort, dscp);
                _sipUA.ChangeEarlyStatusUAS(StatusCode.OK, "OK", headers);
                DateAnswered = SSK.DateTimeNow;
                CallViewModel.DateAnswered = DateAnswered;
                CallViewModel.CallAnswerDelay = _sinceCreated.Elapsed;
                InviteSessionState = SessionState.INCALL;
                op.DoCallback();
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        public void EndAnswer(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public void AnswerToInitialOfferWithEarlyMedia(string sdpAttributes, string sdpAttributes2, IMessageHeaders headers, string localRtpAddress,
            StatusCode status, string statusText, Action callback)
        {
            AssertIsNotDisposed();
            CreateLocalSdpAgentOnAnswer(sdpAttributes, PayloadType.Unknown, -1, localRtpAddress, false, 0, 0);
            _sipUA.ChangeEarlyStatusUAS(status, statusText, headers);
            InviteSessionState = SessionState.Early;
            callback();
        }

        public void EnqueueSendDtmf(string digits)
        {
            RtpTerm.SendDigits(digits);
        }

        /// <summary>
        /// Sends the received audio back to the remote side (on) or stops doing so.
        /// </summary>
        public void SetAudioLoopback(bool on)
        {
            RtpTerm.Connect(RtpTerm, on ? MediaDirection.Both : MediaDirection.None);
        }

        public void SendSipInfo(string body)
        {
            AssertIsNotDisposed();
            _sipUA.SendInfo(body, "text/plain");
        }

        public void CreateVoiceProcessor(bool enable, double expandRatio)
        {
            RtpTerm.CreateVoiceProcessor(enable, expandRatio);
        }

        public void SendRefer(SipCallUri referTo, string referredBy, IReferer referer)
        {
            AssertIsNotDisposed();
            _sipUA.SendRefer(referTo.ToString(), referredBy, referer);
        }

        public void SendByeRequest()
        {
            AssertIsNotDisposed();
            _sipUA.SendByeRequest();
        }

        class AnnouncementStoppedHandler : IPlayerEventHandler
        {
            public OperationCompletedEventHandler Stopped;
            public void OnEndOfFile() { if (Stopped != null) Stopped(null); }
            public void OnFailedToOpenFile(string errorMessage) { if (Stopped != null) Stopped(new System.IO.IOException(errorMessage)); }
            public void OnTtsNotificationEvent(string ttsNotificationEventXml) { }
        }

        public void BeginPlayAnnouncement(PlayerDescription description, OperationCompletedEventHandler stoppedHandler)
        {
            RtpTerm.StartPlayer(description.FileNamesOrTtsText, description.RepeatCount, new AnnouncementStoppedHandler { Stopped = stoppedHandler });
        }

        public void BeginStopAnnouncement()
        {
            RtpTerm.StopPlayer();
        }

        public IAsyncResult BeginTextToSpeech(string text, string voice, AsyncCallback callback)
        {
            throw new NotImplementedException("text to speech is not available");
        }

        /// <summary>
        /// Stops the speech recognition / text to speech of the call.
        /// </summary>
        public void DestroySR()
        {
            throw new NotImplementedException("text to speech is not available");
        }

        public void EndTextToSpeech(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public IAsyncResult BeginFaxOperation(string fileName, bool sendOrReceive, AsyncCallback callback)
        {
            // the T.38 library is not rebuilt: FaxServer throws its initialization error
            var fax = SSK.SipModule.FaxServer;
            throw new NotImplementedException("fax is not available");
        }

        public void EndFaxOperation(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// The call's RTP termination seen as a media point (created once, with the call's media).
        /// </summary>
        public void BeginGetProxyInprocessPoint(AsyncCallback callback, TimeSpan? maxWaitTime = null)
        {
            var op = new Operation(callback, "getting proxy point of {0}", this);
            try
            {
                if (_proxyInprocessPoint == null)
                    _proxyInprocessPoint = new InprocessPoint(ToString(), SipCallId, new Point.ReferenceHolder(ToString()), SSK, null, null, new List<Point>(), this, StaticObjects.Processor) { RtpTerm = RtpTerm };
                op.DoCallback(_proxyInprocessPoint);
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
        }

        public InprocessPoint EndGetProxyInprocessPoint(IAsyncResult ar)
        {
            return (InprocessPoint)Operation.End(ar);
        }

        public RtpTermInfo? GetRtpTermInfo()
        {
            if (IsDisposed || _localSdpAgent == null)
                return null;
            return _localSdpAgent.RtpTerm.GetInfo();
        }

        public bool TryGetRtcpInfo(out RtcpInfo? localRtcpInfo, out RtcpInfo? remoteRtcpInfo)
        {
            localRtcpInfo = null;
            remoteRtcpInfo = null;
            RtcpInfo l, r;
            if (IsDisposed || _localSdpAgent == null || !_localSdpAgent.RtpTerm.TryGetRtcpInfo(out l, out r))
                return false;
            localRtcpInfo = l;
            remoteRtcpInfo = r;
            return true;
        }

        public ISignalDetector CreateCallXmlLevelSignalDetector(SignalDetectorParameters parameters, Action<DateTime, TimeSpan> signalDetectedCallback)
        {
            return RtpTerm.CreateSignalDetector(parameters, duration =>
            {
                if (!IsDisposed)
                    signalDetectedCallback(SSK.DateTimeNow - duration, duration);
            });
        }

        public void CreateOfflineAudioVerifier(int maxTimeMs)
        {
            throw new NotImplementedException("audio verification is not available");
        }

        public void CreateRealtimeAudioVerifiers(string[] referenceFileNames, float confidenceThreshold, int maxTimeMs, bool forPopupMode, string ravParameters,
            Action<float, float, IRecordedAudioInMemory, string> verificationEndCallback)
        {
            throw new NotImplementedException("audio verification is not available");
        }

        public void DestroyOfflineAudioVerifierAndBeginVerification(string[] referenceFileNames, string[] shortReferenceFileNames, bool measureMos,
            string referencePercentages, double? debugRecordingThresholdMos, Action<AudioVerificationResult> callback)
        {
            throw new NotImplementedException("audio verification is not available");
        }

        #endregion
    }

    public delegate void LocalEventHandler();

    /// <summary>
    /// What the offline audio verifier found: the recognized reference, the confidence, the delay
    /// and (when asked) the MOS.
    /// </summary>
    public class AudioVerificationResult
    {
        public float Confidence;
        public string RecognizedReferenceShortFileName;
        public float DelayMs;
        public float? MOS;
    }

    /// <summary>
    /// A call failed with a final SIP error response: its status, text and headers.
    /// </summary>
    public class SessionInitiationFailedException : ApplicationException
    {
        public readonly StatusCode statusCode;
        public readonly string statusText;
        public readonly MessageHeaders headers;

        public SessionInitiationFailedException(StatusCode statusCode, string statusText, MessageHeaders headers)
            : base(string.Format("call failed: {0} {1}", (int)statusCode, statusText))
        {
            this.statusCode = statusCode;
            this.statusText = statusText;
            this.headers = headers;
        }
    }

    /// <summary>
    /// The SIP part of an outgoing call's parameters, as the engine takes it.
    /// </summary>
    public class SipCallCreationParametersCpp
    {
        public IMessageHeaders Headers;
        public string AuthUserName;
        public string AuthPassword;
        public string Transport;
        public string ProxyAddress;
        public int ProxyPort;
        public int LocalSipPort;
        public string LocalSipAddress;
        public int CSeq;
        public string Mode;
        public string ContactHeaderFormat;
        public string TargetHost;
        public string TargetUri;
        public byte[] AdditionalMultipartContent;
        public string MultipartBoundary;
        public string FromUser;
        public string FromHeaderUri;
        public string FromTag;
        public string ToUser;
        public string ToHeaderUri;
        public string SipCallId;
        public int ExtensionId;
    }

    /// <summary>
    /// Everything a CallXML session gives to create an outgoing call.
    /// </summary>
    public class SipCallCreationParametersCs
    {
        public SipCallCreationParametersCpp SipCallCreationParametersCpp = new SipCallCreationParametersCpp();
        public RtpTermCreationParameters RtpTermCreationParameters = new RtpTermCreationParameters();
        public RtpTermCreationParameters RtpTermCreationParameters2;
        public SipCallUri Caller;
        public SipCallUri Called;
        public bool DetectRBT_anyways;
        public bool DontSendSdpInInitialInvite;
        public string[] OptionalSdpAttributeLines;
        public string[] OptionalSdpAttributeLines2;
        public SipCall CallAfor3PCC;
        public SipCall CallAforWRP;
        public string TestId;
        public string DestinationResourceId;
        public string VideoPcapFileName;
        public string VideoRtpmapEncodingName;
        public string VideoSdpLines;
        public bool FakeSdp;
        public CallXmlSession CallXmlSession;
    }
}
