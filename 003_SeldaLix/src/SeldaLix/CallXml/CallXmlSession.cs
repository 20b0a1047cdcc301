using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using SeldaLix.SipMalforming;
using SeldaLix.Softswitch;
using SeldaLix.Utils;
using SeldaLix.VoipStatus;
using SeldaLix.CRM.Client;

namespace SeldaLix.CallXml
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class CallXmlSession : IDisposable
    {
        public static readonly Dictionary<string, Context> _conferences = new Dictionary<string, Context>();

        public readonly List<SipMalformer> SipMalformers = new List<SipMalformer>();

        public readonly CallXmlEngine CallXmlEngine;
        public readonly CallXmlSession ParentSession;

        public SipCall SipCallNullable_ToReturnInCreateCallApi;
        public string SipCallId_ToReturnInCreateCallApi;

        public readonly Dictionary<string, XElement> LoadedFunctionsByName = new Dictionary<string, XElement>();

        public SipCall SipCallNullable;

        public bool UsedForLoopedTraffic;
        public CallXmlSession UsedForLoopedTraffic_LinkedSession;

        public Dictionary<string, FunctionParameter> CurrentFunctionParameters { get; set; }

        public readonly int Id;

        public DateTime DateTimeNow => CallXmlEngine.MainViewModel.DateTimeNowNonInterrupted;
        public DateTime DateTimeNowForScheduler => CallXmlEngine.MainViewModel.Launcher.DateTimeNowForScheduler;

        public XElement _currentNode;
        public XElement _currentRootNode;

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(32);
        public readonly Dictionary<string, string> WebapiResults = new Dictionary<string, string>();
        private Dictionary<XElement, ExecuteNodesOperation> _executeNodesOperations = new Dictionary<XElement, ExecuteNodesOperation>();
        private readonly Dictionary<string, string> _parameterValues = new Dictionary<string, string>();

        private bool _isDisposed;

        IReferee _currentReferee;

        public Func<string, bool> SendEventAction_ExternalEventHandler;

        public bool ExecutedDisconnectAfterHavingCall { get; set; }

        public SipCall SipCall
        {
            get
            {
                if (SipCallNullable == null)
                {
                    throw new InvalidOperationException("no call in session");
                }
                
                return SipCallNullable;
            }
        }

        public SipCall SipCall_LegB { get; set; }

        public object WebApiInitiatedTimer { get; set; }

        public DialerCampaignViewModel DialerCampaign { get; set; }

        public SeldaLix.SMPP.SmsCampaign SmsCampaign { get; set; }

        public SeldaLix.SMPP.Sms Sms { get; set; }

        public JobViewModel Job { get; set; }

        public VccConnectToAgentAction VccConnectToAgentAction { get; set; }
        public string DestinationResourceId { get; set; }

        public PerformAaaAction.AuthenticateByPinCodeOperation PerformAAA_AuthenticateByPinCodeOperation;

        public CallXmlSession FindSessionById(int id)
        {
            foreach (SipCall sipCall in CallXmlEngine.SSK.Calls)
            {
                CallXmlSession session = sipCall.CallXmlSession;
                if (session != null && session.Id == id) return session;
            }

            return null;
        }

        public void JoinConference(string conferenceId, MediaDirection direction, bool syncDestroy, TimeSpan? syncDestroyDelay, Action<int> memberAdded, Action callsLeftConference)
        {
            SipCall call = SipCall;
            
            Context context = null;
            if (!_conferences.TryGetValue(conferenceId, out context))
            {
                context = CallXmlEngine.SSK.CreateContextInternal();
                _conferences.Add(conferenceId, context);

                context.Disposed += () =>
                {
                    if (_conferences.ContainsKey(conferenceId))
                    {
                        _conferences.Remove(conferenceId);
                    }
                };
            }

            if (memberAdded != null)
            {
                context.MemberAdded += memberAdded;
            }

            if (callsLeftConference != null)
            {
                context.MemberRemoved += new System.Action<List<SipCall>>((List<SipCall> newMembers) =>
                {
                    if (newMembers.Count == 1 && newMembers[0].Equals(call)) callsLeftConference();
                });
            }

            call.BeginMoveToContext(context, direction, true);

            call.Disposed += () =>
            {
                try
                {
                    if (syncDestroy)
                    {
                        CallXmlEngine.SSK.DelayedEvents.Add(syncDestroyDelay ?? TimeSpan.Zero, () =>
                        {
                            Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "destroying all other calls in conference: syncDestroy = true, after delay = {0}", syncDestroyDelay);
                            foreach (SipCall sipCall in context.Members.ToList())
                            {
                                if (!sipCall.IsDisposed)
                                {
                                    sipCall.ReleaseAndDispose(null);
                                }
                            }
                        });
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "destroying other calls in conference");
                }

                if (context.Members.Count == 0 || (context.Members.Contains(call) && context.Members.Count == 1))
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call {0} is disposed: disposing empty context {1}", call, context);
                    context.Dispose();
                }
            };
        }

        public void LeaveConference(string conferenceId)
        {
            SipCall call = SipCall;
            if (_conferences.TryGetValue(conferenceId, out Context context) && !context.IsDisposed)
            {
                call.BeginRemoveFromContext(context, true, exc =>
                {
                    if (exc != null)
                    {
                        Logs.OnException(exc, this, "removing call from conference context " + context.ToString());
                    }
                });
            }
        }

        public Context GetConferenceContext(string conferenceId)
        {
            Context context = null;
            if (!_conferences.TryGetValue(conferenceId, out context))
            {
                throw new CallXmlException(string.Format("conference '{0}' was not found", conferenceId));
            }

            return context;
        }

        public bool ConferenceExists(string conferenceId)
        {
            bool found = _conferences.ContainsKey(conferenceId);
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "<< ConferenceExists({0}) returns {1}", conferenceId, found);
            return found;
        }

        public string TenantIdFromSessionCreator { get; set; }

        public string TenantId
        {
            get
            {
                if (SipCallNullable != null && SipCallNullable.Originator != null)
                {
                    return SipCallNullable.Originator.TenantId;
                }

                return TenantIdFromSessionCreator;
            }
        }

        #region variables

        internal Dictionary<string, string> Variables
        {
            get { return _variables; }
        }

        public string CurrentRootNodeCallXmlLocationLocalPath { get; set; }

        #endregion

        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }

        public event System.Action Disposed;

        public static int SPS
        {
            get
            {
                if (_sps != null)
                {
                    return _sps.Value;
                }

                string capabilitiesStr = MediaGatewayDLL.R;
                if (string.IsNullOrEmpty(capabilitiesStr))
                {
                    bool isSTester = ProductInfo.ProductIsSeldalixSmsTester;
                    return 15; // default SPS limit
                }

                string spsStr = capabilitiesStr.Split(';').Where(x => x.StartsWith("SPS=")).FirstOrDefault();
                if (string.IsNullOrEmpty(spsStr))
                {
                    _sps = 0;
                }
                else
                {
                    _sps = int.Parse(spsStr.Substring("SPS=".Length));
                }

                return _sps.Value;
            }
        }

        private static int? _sps;
        private static Stopwatch _scsStopwatch = Stopwatch.StartNew();
        private static int _counter;
        private static int _numberOfNextSessionsWhenToConsiderThatSpsLimitIsExceded = 0;
        private static bool _calledOnLimitedSpsLicense = false;

        private static void P1(CallXmlEngine applicationServer)
        {
            int sps = SPS;
            if (sps <= 0) return;

            int recalculationCountLimit = sps * 30;

            _counter++;
            if (_counter >= recalculationCountLimit)
            {
                _counter = 0;

                if ((_scsStopwatch.Elapsed.TotalSeconds * 1.4) < 30)
                {
                    _numberOfNextSessionsWhenToConsiderThatSpsLimitIsExceded = recalculationCountLimit * 10;
                }
                _scsStopwatch.Reset();
                _scsStopwatch.Start();
            }

            if (_numberOfNextSessionsWhenToConsiderThatSpsLimitIsExceded > 0)
            {
                _numberOfNextSessionsWhenToConsiderThatSpsLimitIsExceded--;

                System.Threading.Thread.Sleep(300);

                if (!_calledOnLimitedSpsLicense)
                {
                    _calledOnLimitedSpsLicense = true;
                    applicationServer.SSK.MainViewModel.OnLimitedSpsLicense();
                }
            }
        }

        #region constructor destructor disposing

        public CallXmlSession(CallXmlEngine applicationServer, CallXmlSession parentSession, int id, SipCall sipCall)
        {
            P1(applicationServer);

            CallXmlEngine = applicationServer;

            Id = id;
            SipCallNullable = sipCall;
            SipCallNullable_ToReturnInCreateCallApi = sipCall;
            ParentSession = parentSession;
            if (parentSession != null)
            {
                if (sipCall != null)
                {
                    parentSession.SipCallNullable_ToReturnInCreateCallApi = sipCall;
                }

                CopyVariablesFrom(parentSession);
                DialerCampaign = parentSession.DialerCampaign;
                Job = parentSession.Job;
                WebApiInitiatedTimer = parentSession.WebApiInitiatedTimer;
            }

            if (sipCall != null)
            {
                SetCallEventHandlersAndLinkToThisSession();
            }
        }

        public void Dispose()
        {
            Dispose(null);
        }

        ~CallXmlSession()
        {
            if (!_isDisposed && Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "CallXmlSession::dtor() is not disposed");
            }
        }

        public void Dispose(StatusCode? sipStatusCode)
        {
            try
            {
                if (_isDisposed)
                {
                    return;
                }

                if (SipCallNullable != null && !SipCallNullable.IsDisposed)
                {
                    SipCallNullable.ReleaseAndDispose(sipStatusCode ?? StatusCode.OK);
                }

                DisposeTransferObjects();

                _isDisposed = true;
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
            }

            try
            {
                if (Disposed != null)
                {
                    Disposed();
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
            }
        }

        public override string ToString()
        {
            if (SipCallNullable != null)
            {
                return string.Format("session{0}:{1}", Id, SipCallNullable);
            }
            else if (Sms != null)
            {
                return string.Format("session{0}:{1}", Id, Sms);
            }

            return string.Format("session{0}", Id);
        }

        #endregion

        public void SetCallEventHandlersAndLinkToThisSession()
        {
            SetCallDtmfPrAndSignalDetectedEventHandlers(SipCallNullable);
            SipCallNullable.SipInfoReceived += sipCall_SipInfoReceived;
            SipCallNullable.OnTransfer += sipCall_OnTransfer;
            SipCallNullable.ReInviteReceived += sipCall_ReInviteReceived;
            SipCallNullable.Disposed += sipCall_OnDisposed;

            SipCallNullable.CallXmlSession = this;
        }

        public void SetCallDtmfPrAndSignalDetectedEventHandlers(SipCall sipCall)
        {
            sipCall.DtmfEventHandlers.Add(RaiseDtmfEvent);
            sipCall.ReceivedProvisionalResponse += sipCall_ReceivedProvisionalResponse;
            sipCall.InitialSignalDetected += sipCall_InitialSignalDetected;
            sipCall.IdleMediaDetected += sipCall_IdleMediaDetected;
        }

        private void sipCall_InitialSignalDetected(DateTime dt)
        {
            try
            {
                RaiseEvent("audioSignal");
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling audioSignal event");
            }
        }

        private void sipCall_IdleMediaDetected()
        {
            try
            {
                RaiseEvent("idleMedia");
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling idle media event");
            }
        }

        private void sipCall_ReceivedProvisionalResponse(StatusCode statusCode, IMessageHeaders headers)
        {
            try
            {
                string eventSubtype = ((int)statusCode).ToString();
                if (FindEventHandlerNode(_currentNode, "pr", eventSubtype, true) != null)
                {
                    SetSipHeaderVariables(new MessageHeaders(headers));
                }

                if (statusCode == StatusCode.SessionProgress)
                {
                    StaticObjects.Processor.Enqueue(() =>
                        RaiseEvent("pr", eventSubtype));
                }
                else
                {
                    RaiseEvent("pr", eventSubtype);
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling PR event");
            }
        }

        void sipCall_SipInfoReceived(string info)
        {
            try
            {
                RaiseEvent("sipinfo", info);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling sipinfo event");
            }
        }

        void sipCall_OnDisposed()
        {
            try
            {
                if (SipCallNullable == null)
                {
                    throw new InvalidOperationException();
                }
                SipCallNullable.DtmfEventHandlers.Remove(RaiseDtmfEvent);

                if (SipCallNullable.IsDisposedByRemoteSide)
                {
                    if (SipCallNullable.CallIsAnswered)
                    {
                        RaiseEvent("hangup");
                    }
                    else if (SipCallNullable.OutgoingOrIncoming == false)
                    {
                        RaiseEvent("cancelled");
                    }
                }
                else
                if (SipCallNullable.CallIsAnswered)
                {
                    RaiseEvent("localHangup");
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling hangup event");
            }
        }

        void sipCall_ReInviteReceived(IMessageHeaders remoteHeaders)
        {
            try
            {
                if (remoteHeaders != null)
                {
                    var mh = new MessageHeaders(remoteHeaders);
                    SetSipHeaderVariables(mh);
                }
                RaiseEvent("reinvite");
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "handling reinvite event");
            }
        }

        public SipCall LastAnotherCallForTransfer { get; private set; }

        void sipCall_OnTransfer(string referTo, string referBy, IReferee referee)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> sipCall_OnTransfer() referTo='{0}' referBy='{1}'", referTo, referBy);
            }

            if (_currentReferee != null)
            {
                referee.AnswerReferTransaction(StatusCode.NotAcceptableHere, "Another transfer is in progress");
                return;
            }

            try
            {
                referTo = referTo.Replace(";user=phone", "");
                referTo = referTo.Replace("<", "");
                referTo = referTo.Replace(">", "");

                SipCallUri referToUri = SipCallUri.ParseUri(referTo);

                var messageHeaders = new Dictionary<string, string>();
                if (string.IsNullOrEmpty(referBy) == false)
                {
                    messageHeaders.Add("Referred-By", referBy);
                }

                if (referToUri.Parameters != null)
                {
                    foreach (KeyValuePair<string, string> kvp in referToUri.Parameters)
                    {
                        messageHeaders.Add(kvp.Key, kvp.Value.Replace(">", "").Replace("<", "").Replace("%3b", "=").Replace("%3B", "=").Replace("%40", "@"));
                    }
                    referToUri.Parameters.Clear();
                }

                if (SipCallNullable != null)
                {
                    referToUri._parameters = new Dictionary<string, string>();
                    referToUri._parameters.Add("callerId", SipCallNullable.CallerId.User);
                }

                LastAnotherCallForTransfer = TryBeginCreateOutgoingCall(referToUri, null, null, new Action<Exception>((exc) =>
                {
                    if (exc != null)
                    {
                        Logs.OnException(exc, this, "transferring call", false);
                        LastAnotherCallForTransfer = null;

                        if (_currentReferee != null)
                        {
                            if (exc is SessionInitiationFailedException se)
                            {
                                _currentReferee.Notify(EventSubscriptionState.Terminated, se.statusCode, se.statusText);
                            }
                            else
                            {
                                // Notification of termination of REFER request final outcome.
                                _currentReferee.Notify(EventSubscriptionState.Terminated, StatusCode.ServerInternalError, null);
                            }
                        }

                        DisposeTransferObjects();
                        return;
                    }

                    _currentReferee.Notify(EventSubscriptionState.Terminated, StatusCode.OK, null);
                    DisposeTransferObjects();
                    LastAnotherCallForTransfer.DestinationResourceId = SipCallNullable.DestinationResourceId;
                    if (SipCallNullable != null)
                    {
                        SipCallNullable.ReleaseAndDispose(null);
                    }
                    SipCallNullable = LastAnotherCallForTransfer;
                    SipCallNullable.CallXmlSession = this;
                    SetCallEventHandlersAndLinkToThisSession();

                    RaiseEvent("transferred");

                }), messageHeaders);
                referee.AnswerReferTransaction(StatusCode.Accepted, null);

                _currentReferee = referee;
            }
            catch (Exception exc)
            {
                OnException(exc, "transferring call");
                referee.AnswerReferTransaction(StatusCode.ServerInternalError, null);
            }
        }

        private void DisposeTransferObjects()
        {
            if (_currentReferee != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(_currentReferee)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_currentReferee);
                _currentReferee = null;
            }
        }

        public void CopyVariablesFrom(CallXmlSession src)
        {
            foreach (var kvp in src._variables)
            {
                if (!_variables.ContainsKey(kvp.Key))
                {
                    _variables.Add(kvp.Key, kvp.Value);
                }
                else
                {
                    _variables[kvp.Key] = kvp.Value;
                }

                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.callxml, src, LogLevel.Debug, "copied variable '{0}' = '{1}' from {2} to {3}", kvp.Key, kvp.Value, src, this);
                }
            }
        }

        public SipCall TryBeginCreateOutgoingCall(SipCallUri targetUriWithAuthParamsAndTransport, XElement optionalXElement = null, string destinationResourceId = null, Action<Exception> callCreationOperationCallback = null, Dictionary<string, string> customHeaders2 = null, bool detectRBT_anyways = false, PayloadType? forcedCodec = null, PayloadType? desiredCodec = null, SipCall callAfor3PCC = null, SipCall callAforWRP = null, string localSipAddress = null, int? localSipPort = null)
        {
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Trace, ">> Session.BeginCreateOutgoingCall({0})", targetUriWithAuthParamsAndTransport);
            }

            var callParams = new SipCallCreationParametersCs();
            callParams.DetectRBT_anyways = detectRBT_anyways;

            MessageHeaders messageHeaders = MessageHeaders.UserAgentHeader;
            List<Tuple<string, string>> customHeaders = CallXmlParameterConvertor.ToHeaders(GetOptionalAttribute(optionalXElement, "headers"));
            if (customHeaders != null)
            {
                foreach (Tuple<string, string> kvp in customHeaders)
                {
                    messageHeaders.AddHeader(kvp.Item1, kvp.Item2);
                }
            }

            if (customHeaders2 != null)
            {
                foreach (KeyValuePair<string, string> kvp in customHeaders2)
                {
                    messageHeaders.AddHeader(kvp.Key, kvp.Value);
                }
            }

            callParams.SipCallCreationParametersCpp.Headers = messageHeaders;

            if (targetUriWithAuthParamsAndTransport.Route == "localregistrar")
            {
                targetUriWithAuthParamsAndTransport = CallXmlEngine.SSK.SipModule.RegisterServer.GetUserContact(targetUriWithAuthParamsAndTransport.User);

                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "used UAC registration data: {0}", targetUriWithAuthParamsAndTransport);
                }
            }

            callParams.SipCallCreationParametersCpp.AuthUserName = targetUriWithAuthParamsAndTransport.AuthUser;
            callParams.SipCallCreationParametersCpp.AuthPassword = targetUriWithAuthParamsAndTransport.AuthPassword;

            if (string.IsNullOrEmpty(callParams.SipCallCreationParametersCpp.AuthUserName))
            {
                CallXmlEngine.SSK.SipModule.RegisterClients.TryGetCredentialsForCall(targetUriWithAuthParamsAndTransport,
                    ref callParams.SipCallCreationParametersCpp.AuthUserName,
                    ref callParams.SipCallCreationParametersCpp.AuthPassword);
            }

            callParams.SipCallCreationParametersCpp.Transport = targetUriWithAuthParamsAndTransport.Transport;

            if (targetUriWithAuthParamsAndTransport.IsSips)
            {
                callParams.SipCallCreationParametersCpp.Transport = "tls";
            }
            targetUriWithAuthParamsAndTransport.IsSips = false;

            callParams.SipCallCreationParametersCpp.ProxyAddress = targetUriWithAuthParamsAndTransport.ProxyAddress;
            callParams.SipCallCreationParametersCpp.ProxyPort = targetUriWithAuthParamsAndTransport.ProxyPort ?? 5060;
            callParams.SipCallCreationParametersCpp.LocalSipPort = localSipPort ?? targetUriWithAuthParamsAndTransport.LocalSipPort ?? (GetOptionalInt32Attribute(optionalXElement, "localSipPort") ?? 0);
            callParams.SipCallCreationParametersCpp.LocalSipAddress = localSipAddress ?? GetOptionalAttribute(optionalXElement, "localSipAddress");
            callParams.SipCallCreationParametersCpp.CSeq = GetOptionalInt32Attribute(optionalXElement, "cseq") ?? 0;
            callParams.SipCallCreationParametersCpp.Mode = GetOptionalAttribute(optionalXElement, "mode");
            callParams.SipCallCreationParametersCpp.ContactHeaderFormat = targetUriWithAuthParamsAndTransport.ContactHeaderFormat;

            if (callParams.SipCallCreationParametersCpp.ContactHeaderFormat == null)
            {
                foreach (MessageHeaders.Header header in messageHeaders._headers)
                {
                    if (header.name == "Contact")
                    {
                        callParams.SipCallCreationParametersCpp.ContactHeaderFormat = header.value;
                        messageHeaders._headers.Remove(header);
                        break;
                    }
                }
            }

            var targetUri = targetUriWithAuthParamsAndTransport.RemoveAuthParamsAndCallerId();
            targetUri.Route = null;
            targetUri.Transport = null;
            targetUri.ProxyAddress = null;
            targetUri.ProxyPort = null;
            targetUri.LocalSipPort = null;
            targetUri.ContactHeaderFormat = null;

            callParams.SipCallCreationParametersCpp.TargetHost = targetUri.Host;
            callParams.SipCallCreationParametersCpp.TargetUri = targetUri.ToString();

            if (optionalXElement != null)
            {
                XElement additionalMultipartContentXElement = optionalXElement.Element("additionalMultipartContent");
                if (additionalMultipartContentXElement != null)
                {
                    string additional_multipart_content_data0 = ProcessAttributeValue(additionalMultipartContentXElement.Value);
                    string additional_multipart_content_lineBreak = (string)additionalMultipartContentXElement.Attribute("lineBreak");
                    if (!string.IsNullOrEmpty(additional_multipart_content_lineBreak))
                    {
                        var additional_multipart_content_lineBreak2 = additional_multipart_content_data0.Contains("\r\n") ? "\r\n" : "\n";

                        var lines = additional_multipart_content_data0.Split(new string[] { additional_multipart_content_lineBreak2 }, StringSplitOptions.None);
                        additional_multipart_content_data0 = string.Join(additional_multipart_content_lineBreak == "\\r\\n" ? "\r\n" : "\n", lines);
                    }
                    callParams.SipCallCreationParametersCpp.AdditionalMultipartContent = Encoding.ASCII.GetBytes(additional_multipart_content_data0);
                    callParams.SipCallCreationParametersCpp.MultipartBoundary = GetOptionalAttribute(optionalXElement, "multipartBoundary") ?? "------";
                }
            }

            string callerId = targetUriWithAuthParamsAndTransport.CallerId;
            if (string.IsNullOrEmpty(callerId))
            {
                callerId = GetOptionalAttribute(optionalXElement, "callerId");
            }
            if (!string.IsNullOrEmpty(callerId))
            {
                callerId = callerId.Trim();
            }

            if (string.IsNullOrEmpty(callerId) && ParentSession != null && ParentSession.SipCallNullable != null)
            {
                var p = ParentSession.SipCall.CallerId;
                callerId = p.User;
            }

            if (string.IsNullOrEmpty(callerId))
            {
                callerId = !string.IsNullOrEmpty(callParams.SipCallCreationParametersCpp.AuthUserName) ? callParams.SipCallCreationParametersCpp.AuthUserName : "unknown";
            }

            if (callerId.Contains("@") == false)
            {
                callParams.SipCallCreationParametersCpp.FromUser = callerId;
                callParams.SipCallCreationParametersCpp.FromHeaderUri = "sip:" + callerId + "@" + callParams.SipCallCreationParametersCpp.TargetHost;
                callParams.Caller = new SipCallUri(callParams.SipCallCreationParametersCpp.FromUser, callParams.SipCallCreationParametersCpp.TargetHost);
            }
            else
            {
                callParams.SipCallCreationParametersCpp.FromHeaderUri = callerId;
                var callerUri = SipCallUri.ParseUri(callParams.SipCallCreationParametersCpp.FromHeaderUri);
                callParams.SipCallCreationParametersCpp.FromUser = callerUri.User;
                callParams.Caller = callerUri;
            }

            string calledId = GetOptionalAttribute(optionalXElement, "to");
            if (!string.IsNullOrEmpty(calledId))
            {
                var calledUri = SipCallUri.ParseUri(calledId);
                callParams.SipCallCreationParametersCpp.ToHeaderUri = calledId;
                callParams.SipCallCreationParametersCpp.ToUser = calledUri.User;

                callParams.Called = calledUri;
            }
            else
            {
                callParams.SipCallCreationParametersCpp.ToHeaderUri = targetUri.ToString();
                callParams.SipCallCreationParametersCpp.ToUser = targetUri.User;

                callParams.Called = targetUri;
            }

            callParams.CallAfor3PCC = callAfor3PCC;
            callParams.CallAforWRP = callAforWRP;
            callParams.TestId = DialerCampaign != null ? DialerCampaign.DialerCampaignId : GetOptionalAttribute(optionalXElement, "testId");
            callParams.DestinationResourceId = destinationResourceId ?? DestinationResourceId;
            callParams.SipCallCreationParametersCpp.SipCallId = GetOptionalAttribute(optionalXElement, "sipCallId");

            callParams.SipCallCreationParametersCpp.FromTag = GetOptionalAttribute(optionalXElement, "fromTag");
            if (callParams.SipCallCreationParametersCpp.FromTag == "")
            {
                throw new CallXmlException("empty 'FromTag' parameter is not allowed");
            }

            string sendSdpInInitialInvite = GetOptionalAttribute(optionalXElement, "sendSdpInInitialInvite");
            callParams.DontSendSdpInInitialInvite = sendSdpInInitialInvite == "no" || sendSdpInInitialInvite == "false";

            callParams.OptionalSdpAttributeLines = CallXmlParameterConvertor.ToSdpAttributeLines(GetOptionalAttribute(optionalXElement, "sdpAttributes"));
            callParams.OptionalSdpAttributeLines2 = CallXmlParameterConvertor.ToSdpAttributeLines(GetOptionalAttribute(optionalXElement, "sdpAttributes2"));

            string directionStr = GetOptionalAttribute(optionalXElement, "direction");

            callParams.RtpTermCreationParameters.InitialSdpMediaDirection = ParseMediaDirection(directionStr);
            callParams.RtpTermCreationParameters.DesiredCodec = desiredCodec ?? PayloadTypeConverter.StringToPayloadType(GetOptionalAttribute(optionalXElement, "desiredCodec"));
            callParams.RtpTermCreationParameters.ForcedCodec = forcedCodec ?? PayloadTypeConverter.StringToPayloadType(GetOptionalAttribute(optionalXElement, "codec"));
            callParams.RtpTermCreationParameters.ForcedDynamicPayloadType = GetOptionalInt32Attribute(optionalXElement, "dynamicPayloadType") ?? -1;
            callParams.RtpTermCreationParameters.ForcedLocalRtpPort = GetOptionalInt32Attribute(optionalXElement, "localRtpPort") ?? 0;
            callParams.RtpTermCreationParameters.ForcedLocalRtpAddress = GetOptionalAttribute(optionalXElement, "localRtpAddress");
            callParams.RtpTermCreationParameters.DisableRtp = GetOptionalAttribute(optionalXElement, "disableRtp") == "true";
            callParams.RtpTermCreationParameters.Dscp = GetOptionalInt32Attribute(optionalXElement, "rtpDscp") ?? 0;
            callParams.RtpTermCreationParameters.DebugMediaFlags = GetDebugMediaFlags(optionalXElement);

            if (callParams.SipCallCreationParametersCpp.Mode == "siprec")
            {
                callParams.RtpTermCreationParameters2 = callParams.RtpTermCreationParameters;
            }

            callParams.VideoPcapFileName = GetOptionalAttribute(optionalXElement, "videoPcapFileName");
            callParams.VideoRtpmapEncodingName = GetOptionalAttribute(optionalXElement, "videoRtpmapEncodingName");
            callParams.VideoSdpLines = GetOptionalAttribute(optionalXElement, "videoSdpLines");

            callParams.FakeSdp = GetOptionalAttribute(optionalXElement, "fakeSdp") == "true";

            callParams.SipCallCreationParametersCpp.ExtensionId = ExtensionId;

            callParams.CallXmlSession = this;

            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            SipCall call = SipCall.TryBeginCreateOutgoingCall(CallXmlEngine.SSK, callParams, new Action<Exception>(exc =>
            {
                if (exc == null)
                {
                    SetVariable("answerDelay", timer.Elapsed.TotalMilliseconds.ToString());
                }
                else
                {
                    if (SrvUacFailoverManager != null)
                    {
                        // completed UNsuccessfully
                        SrvUacFailoverManager.OnRequestFailed();
                    }
                }

                if (callCreationOperationCallback != null)
                {
                    callCreationOperationCallback(exc);
                }
            }));

            if (call != null)
            {
                if (DialerCampaign != null)
                {
                    call.DialerCampaign = DialerCampaign;
                    DialerCampaign.CallsCreated++;
                }
                call.Job = Job;
                SetVariable("sipCallId", call.SipCallId);
            }

            return call;
        }

        public byte GetDebugMediaFlags(XElement e)
        {
            byte flags = 0;

            string debugMediaRx = GetOptionalAttribute(e, "debugMediaRx");
            if (!string.IsNullOrEmpty(debugMediaRx))
            {
                flags |= 1;
                if (debugMediaRx == "true")
                {
                    flags |= 2;
                }
            }

            string debugMediaTx = GetOptionalAttribute(e, "debugMediaTx");
            if (!string.IsNullOrEmpty(debugMediaTx))
            {
                flags |= 4;
                if (debugMediaTx == "true")
                {
                    flags |= 8;
                }
            }

            string debugMediaMixed = GetOptionalAttribute(e, "debugMediaMixed");
            if (!string.IsNullOrEmpty(debugMediaMixed))
            {
                flags |= 16;
                if (debugMediaMixed == "true")
                {
                    flags |= 32;
                }
            }

            return flags;
        }

        private static readonly string MediaDirection_None = MediaDirection.None.ToString();
        private static readonly string MediaDirection_SendOnly = MediaDirection.SendOnly.ToString();
        private static readonly string MediaDirection_ReceiveOnly = MediaDirection.ReceiveOnly.ToString();
        private static readonly string MediaDirection_Both = MediaDirection.Both.ToString();

        private static MediaDirection ParseMediaDirection(string mediaDirectionStr)
        {
            if (string.IsNullOrEmpty(mediaDirectionStr))
            {
                return MediaDirection.Both;
            }

            if (mediaDirectionStr == MediaDirection_None)
            {
                return MediaDirection.None;
            }

            if (mediaDirectionStr == MediaDirection_SendOnly)
            {
                return MediaDirection.SendOnly;
            }

            if (mediaDirectionStr == MediaDirection_ReceiveOnly)
            {
                return MediaDirection.ReceiveOnly;
            }

            if (mediaDirectionStr == MediaDirection_Both)
            {
                return MediaDirection.Both;
            }

            throw new Exception("invalid media direction: " + mediaDirectionStr);
        }

        #region sync ExecuteNodes (async version)

        public IAsyncResult ExecuteNodes(XElement rootNode, string rootNodeCallXmlLocationLocalPath, AsyncCallback userCallback, bool executeChildrenOrElementItself = true)
        {
            if (rootNode == null)
            {
                throw new ArgumentNullException("rootNode");
            }

            _currentRootNode = rootNode;
            CurrentRootNodeCallXmlLocationLocalPath = rootNodeCallXmlLocationLocalPath;

            return new ExecuteNodesOperation(this, rootNode, userCallback, executeChildrenOrElementItself);
        }

        public void EndExecuteNodes(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        #endregion

        public void OnException(Exception exc, string action)
        {
            OnException(exc, action, true);
        }

        public void OnExceptionInCallXmlAction(Exception exc, CallXmlAction action, XElement e)
        {
            IXmlLineInfo xmlLineInfo = e as IXmlLineInfo;
            string lineNumberStr = "[unknown]";

            if (xmlLineInfo != null && xmlLineInfo.HasLineInfo())
            {
                lineNumberStr = xmlLineInfo.LineNumber.ToString();
            }

            OnException(exc, string.Format("exception in {0} {1} line {2}: {3}", action, e.ToString().Split(new char[] { '\r', '\n' })[0], lineNumberStr, exc.Message), true);
        }

        public Exception LatestException { get; private set; }

        private static bool ExceptionIsNotForErrorLogForSoftswitch(Exception exc)
        {
            while (exc.InnerException != null)
            {
                exc = exc.InnerException;
            }

            return exc is InsufficientResourcesException || exc is ArgumentException || exc is ApplicationException;
        }

        public void OnException(Exception exc, string action, bool raiseEvent)
        {
            this.LatestException = exc;
            StatusCode? sipStatusCode = (StatusCode)(ProductInfo.ProductIsSeldalixSoftswitch ? StatusCode.ServiceUnavailable : StatusCode.ServerInternalError);

            if (exc is InsufficientResourcesException)
            {
                sipStatusCode = StatusCode.ServiceUnavailable;
            }

            if (ProductInfo.ProductIsSeldalixSoftswitch && ExceptionIsNotForErrorLogForSoftswitch(exc))
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "{0} failed", action);
            }
            else
            {
                Logs.OnException(exc, this, action + string.Format(" [{0}]", this));
            }

            if (ProductInfo.ProductIsSeldalixSoftswitch && SipCallNullable != null)
            {
                SipCallNullable.WriteErrorToRoutingBillingLog("error in '{0}': {1}'", action, exc.Message);
            }

            if (raiseEvent && !RaiseEvent("error"))
            {
                OnUnhandledException(sipStatusCode);
            }
        }

        // if an exception occurs and no handler for it is defined to continue execution,
        // then session is destroyed and call is dropped
        private void OnUnhandledException(StatusCode? sipStatusCode)
        {
            Dispose(sipStatusCode);
        }

        #region events

        private bool DoesXmlElementHandleEvent(XElement e, string eventType, string eventSubtype)
        {
            if (e.Name == "on")
            {
                if ((string)e.Attribute("enabled") == "false")
                {
                    return false;
                }

                string events = GetAttribute(e, "event");
                foreach (string current in events.Split(';'))
                {
                    if (current == eventType || current == eventType + ":" + eventSubtype)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public XElement FindEventHandlerNode(XElement currentNode, string eventType, string eventSubtype, bool searchInChildren = true)
        {
            if (currentNode == null || currentNode.Parent == null)
            {
                return null;
            }

            if (searchInChildren)
            {
                foreach (XElement child in currentNode.Elements())
                {
                    if (DoesXmlElementHandleEvent(child, eventType, eventSubtype))
                    {
                        return child;
                    }
                }
            }

            foreach (XElement node in currentNode.Parent.Elements())
            {
                if (DoesXmlElementHandleEvent(node, eventType, eventSubtype))
                {
                    return node;
                }
            }

            if (currentNode.Parent.Name == "run")
            {
                return null;
            }

            return FindEventHandlerNode(currentNode.Parent, eventType, eventSubtype, false);
        }

        public bool RaiseEvent(string eventType, string eventSubtype = null, Action cb = null)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> Session.RaiseEvent('{0}', '{1}'). current node = '{2}'", eventType, eventSubtype, _currentNode);
            }

            XElement handlerNode = FindEventHandlerNode(_currentNode, eventType, eventSubtype);
            if (handlerNode != null)
            {
                SetVariable("eventType", eventType);
                SetVariable("eventSubType", eventSubtype);
                RaiseEvent(handlerNode, cb);
                return true;
            }

            if (UnhandledEventRaised != null)
            {
                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> UnhandledEventRaised('{0}', '{1}')", eventType, eventSubtype);
                }
                try
                {
                    UnhandledEventRaised(eventType, eventSubtype);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "executing UnhandledEventRaised event handlers");
                }
            }
            else
            {
                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "event of type '{0}' is unhandled. current node = '{1}'", eventType, _currentNode);
                }
            }

            return false;
        }

        public event Action<string, string> UnhandledEventRaised;

        private void RaiseEvent(XElement handlerNode, Action cb = null)
        {
            try
            {
                if (!handlerNode.HasElements)
                {
                    if (Logs.LogLevel_flag_debug)
                    {
                        Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "handler node has no children");
                    }
                    if (cb != null)
                    {
                        cb();
                    }
                    return;
                }

                XElement previousNode = _currentNode;
                _currentNode = null;
                new ExecuteNodesOperation(this, handlerNode, (ar) =>
                {
                    try
                    {
                        Operation.End(ar);
                        _currentNode = previousNode;
                        if (cb != null)
                        {
                            cb();
                        }
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "executing event handler");
                    }

                }, true);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising event");
            }
        }

        public bool RaiseExternalEvent(string eventSubtype)
        {
            if (SendEventAction_ExternalEventHandler != null)
            {
                if (SendEventAction_ExternalEventHandler(eventSubtype))
                {
                    SendEventAction_ExternalEventHandler = null;
                    return true;
                }
            }

            XElement handlerNode = FindEventHandlerNode(_currentNode, "externalevent", eventSubtype);
            if (handlerNode != null)
            {
                RaiseEvent(handlerNode);
                return true;
            }
            else
            {
                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "external event '{0}' is unhandled", eventSubtype);
                }
                return false;
            }
        }

        private bool RaiseDtmfEvent(string dtmf)
        {
            RaiseEvent("dtmf", dtmf);
            return false;
        }
        #endregion

        #region Test attribute
        private bool Test(string testStr)
        {
            Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> Session.Test({0})", testStr);

            if (testStr == null)
            {
                return false;
            }

            return ExpressionsEngine.EvaluateBooleanExpression(testStr);
        }

        public bool Test(XElement e)
        {
            string test = GetOptionalAttribute(e, "test");
            if (test == null)
            {
                return true;
            }

            bool result = Test(test);

            int orTestIndex = 1;
            while (true)
            {
                string orTest = GetOptionalAttribute(e, "ortest" + (orTestIndex == 1 ? "" : orTestIndex.ToString()));
                if (string.IsNullOrEmpty(orTest))
                {
                    break;
                }

                bool orTestResult = Test(orTest);
                result |= orTestResult;

                orTestIndex++;
            }

            int andTestIndex = 1;
            while (true)
            {
                string andTest = GetOptionalAttribute(e, "andtest" + (andTestIndex == 1 ? "" : andTestIndex.ToString()));
                if (string.IsNullOrEmpty(andTest))
                {
                    break;
                }

                bool andTestResult = Test(andTest);
                result &= andTestResult;

                andTestIndex++;
            }

            return result;
        }
        #endregion

        public void SetSipCallVariables()
        {
            SetVariable("launcherType", CallXmlEngine.SSK.MainViewModel.LauncherType.ToString());

            SipCall sipCall = SipCallNullable;

            if (sipCall != null)
            {
                SetVariable("sipCallId", sipCall.SipCallId);
                SetVariable("redirectedNumber", sipCall.IncomingCallRedirectedNumber);
                SetVariable("callerId", sipCall.CallerId.User);
                SetVariable("callerIdName", sipCall.CallerId.DisplayName);
                SetVariable("callerIpAddress", sipCall.CallerIpAddress);
                SetVariable("calledId", sipCall.CalledId.User);

                SetVariable("destinationResourceId", sipCall.DestinationResourceId);

                if (sipCall.RemoteHeaders != null)
                {
                    SetSipHeaderVariables(sipCall.RemoteHeaders);
                }

                if (sipCall.RemoteSdpAttributes != null)
                {
                    var list = new List<Tuple<string, string>>();

                    foreach (string line in sipCall.RemoteSdpAttributes)
                    {
                        if (line.StartsWith("a="))
                        {
                            int indexOfColon = line.IndexOf(':');
                            if (indexOfColon != -1)
                            {
                                string attributeName = line.Substring(2, indexOfColon - 2);
                                string attributeValue = line.Substring(indexOfColon + 1);
                                list.Add(new Tuple<string, string>(attributeName, attributeValue));
                            }
                        }
                    }

                    foreach (var g in from x in list group x by x.Item1)
                    {
                        string variableName = "sdpAttribute" + g.Key;
                        Tuple<string, string>[] values = g.ToArray();
                        string value = values[0].Item2;

                        SetVariable(variableName, value);

                        for (int i = 0; i < values.Length; i++)
                        {
                            SetVariable(variableName + "[" + i + "]", values[i].Item2);
                        }
                    }
                }
            }
        }

        public void SetSipHeaderVariables(MessageHeaders messageHeaders)
        {
            foreach (var g in from x in messageHeaders.Headers group x by x.name)
            {
                string variableName = "sipHeader" + g.Key;
                MessageHeaders.Header[] headerValues = g.ToArray();
                string value = headerValues[0].value;

                SetVariable(variableName, value);

                for (int i = 0; i < headerValues.Length; i++)
                {
                    SetVariable(variableName + "[" + i + "]", headerValues[i].value);
                }
            }
        }

        public void SetVariable(string name, string value)
        {
            name = name.ToLower();

            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> Session.SetVariable('{0}', '{1}')", name, value);
            }

            if (CurrentFunctionParameters != null && CurrentFunctionParameters.TryGetValue(name, out FunctionParameter f))
            {
                f.Value = value;
                return;
            }

            if (!_variables.ContainsKey(name))
            {
                _variables.Add(name, value);
            }
            else
            {
                _variables[name] = value;
            }
        }

        public string GetVariable(string name)
        {
            name = name.ToLower();

            if (CurrentFunctionParameters != null)
            {
                if (CurrentFunctionParameters.TryGetValue(name, out FunctionParameter f))
                {
                    return f.Value;
                }
            }

            string value;
            if (!_variables.TryGetValue(name, out value))
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "accessed uninitialized variable '{0}'. returning an empty string", name);
                value = "";
            }

            return value;
        }

        readonly static Dictionary<string, string> _globalVariables = new Dictionary<string, string>(32);

        private string GetGlobalVariable(string name)
        {
            string value;
            if (!_globalVariables.TryGetValue(name.ToLower(), out value))
            {
                return "";
            }

            return value;
        }

        public void SetGlobalVariable(string name, string value)
        {
            name = name.ToLower();

            if (!_globalVariables.ContainsKey(name))
            {
                _globalVariables.Add(name, value);
            }
            else
            {
                _globalVariables[name] = value;
            }
        }

        public static string EncodeCsvFileNameAndParams(string csvFileName, string startCsvLineIndexStr, string repeatStr)
        {
            if (!string.IsNullOrWhiteSpace(startCsvLineIndexStr))
            {
                if (!string.IsNullOrWhiteSpace(repeatStr))
                {
                    return csvFileName + ", startIndex=" + startCsvLineIndexStr.Trim() + ";repeat=" + repeatStr;
                }
                else
                {
                    return csvFileName + ", " + startCsvLineIndexStr.Trim();
                }
            }
            else
            {
                return csvFileName;
            }
        }
        
        public static void ParseCsvFileNameAndParams(string csvFileNameAndParams, out string csvFileName, out int startCsvLineIndex, out string repeatStr)
        {
            startCsvLineIndex = 0;
            repeatStr = null;

            csvFileName = csvFileNameAndParams;
            if (string.IsNullOrEmpty(csvFileNameAndParams))
            {
                csvFileName = "destinations.csv";
                startCsvLineIndex = 0;
                return;
            }

            int commaIndex = csvFileNameAndParams.LastIndexOf(", ");
            if (commaIndex != -1)
            {
                csvFileName = csvFileNameAndParams.Substring(0, commaIndex);
                string parametersStr = csvFileNameAndParams.Substring(commaIndex + 1);
                parametersStr = parametersStr.Trim();
                if (parametersStr.Contains(";"))
                {
                    var parameters = parametersStr.Split(';').Select(x => x.Split('=')).ToList();
                    int.TryParse(ParseCsvFileNameAndParams_GetParameter(parameters, "startIndex"), out startCsvLineIndex);
                    repeatStr = ParseCsvFileNameAndParams_GetParameter(parameters, "repeat");
                }
                else
                {
                    int.TryParse(parametersStr, out startCsvLineIndex);
                }
            }
        }

        private static string ParseCsvFileNameAndParams_GetParameter(List<string[]> parameters, string name)
        {
            string[] p = parameters.FirstOrDefault(x => x[0] == name);
            if (p == null)
            {
                return null;
            }

            if (p.Length >= 2)
            {
                return p[1];
            }

            return null;
        }

        public string ProcessAttributeValue(string str)
        {
            if (str.IndexOf('$') == -1)
            {
                return str;
            }

            str = str.Replace("\u200B", "");

            if (str == "$rand_from_options;") return str;

            for (int i = 0; i < 10; i++)
            {
                bool substituted = false;

                str = SubstitutionProcedures.Substitute(str, "$session.", ";", (name) =>
                {
                    substituted = true;
                    return GetVariable(name);
                });

                str = SubstitutionProcedures.Substitute(str, "$global.", ";];", (arrAndIndexVar) =>
                {
                    substituted = true;

                    int indexOfLeftBracket = arrAndIndexVar.IndexOf("[$");
                    if (indexOfLeftBracket == -1)
                    {
                        return arrAndIndexVar;
                    }

                    string arrName = arrAndIndexVar.Substring(0, indexOfLeftBracket);
                    string indexVarName = arrAndIndexVar.Substring(indexOfLeftBracket + 2);

                    return GetGlobalVariable(arrName + "[" + GetVariable(indexVarName) + "]");
                },
                ";");

                // $array[$callerIndex]
                str = SubstitutionProcedures.Substitute(str, "$", ";];", (arrAndIndexVar) =>
                {
                    substituted = true;

                    int indexOfLeftBracket = arrAndIndexVar.IndexOf("[$");
                    if (indexOfLeftBracket == -1)
                    {
                        return arrAndIndexVar;
                    }

                    string arrName = arrAndIndexVar.Substring(0, indexOfLeftBracket);
                    string indexVarName = arrAndIndexVar.Substring(indexOfLeftBracket + 2);

                    return GetVariable(arrName + "[" + GetVariable(indexVarName) + "]");
                },
                ";");

                // $arrayCounter_$counter
                str = SubstitutionProcedures.Substitute(str, "$global.", ";;", (arrAndIndexVar) =>
                {
                    substituted = true;

                    int indexOfSeparator = arrAndIndexVar.IndexOf("$");
                    if (indexOfSeparator == -1)
                    {
                        return arrAndIndexVar;
                    }

                    string leftArg = arrAndIndexVar.Substring(0, indexOfSeparator);
                    string rightArg = arrAndIndexVar.Substring(indexOfSeparator + 1);

                    return GetGlobalVariable(leftArg + GetVariable(rightArg));
                },
                ";");

                str = SubstitutionProcedures.Substitute(str, "$", ";;", (arrAndIndexVar) =>
                {
                    int indexOfSeparator = arrAndIndexVar.IndexOf("$");
                    if (indexOfSeparator == -1)
                    {
                        throw new CallXmlException("separatorIndex == -1 when parsing arr$indexvar");
                    }

                    substituted = true;

                    // in case of $array$counter, it will substitute $array with its value variable $counter with its value
                    string leftArg = arrAndIndexVar.Substring(0, indexOfSeparator);
                    string rightArg = arrAndIndexVar.Substring(indexOfSeparator + 1);

                    return GetVariable(leftArg + GetVariable(rightArg));
                },
                ";", "$");

                #region $ext(extension)

                str = SubstitutionProcedures.Substitute(str, "$ext(", ");", (extensionId) =>
                {
                    extensionId = SubstitutionProcedures.Substitute(extensionId, "$", ";", GetVariable);
                    substituted = true;

                    SipCallUri uacRegistrationContact;
                    if (CallXmlEngine.SSK.SipModule.RegisterServer.TryGetUserContact(extensionId, out uacRegistrationContact))
                    {
                        return uacRegistrationContact.ToString();
                    }
                    return "";
                });

                #endregion

                #region $param(extension)

                str = SubstitutionProcedures.Substitute(str, "$param.", ";", (name) =>
                {
                    substituted = true;
                    return GetParameterValue(_currentNode, name);
                });

                #endregion

                #region $env
                str = SubstitutionProcedures.Substitute(str, "$env.", ";", (name) =>
                {
                    substituted = true;
                    return Environment.GetEnvironmentVariable(name);
                });
                #endregion

                #region $random_least_busy_uac_registration(predefinedDestinationNumber)

                str = SubstitutionProcedures.Substitute(str, "$random_least_busy_uac_registration(", ");", (predefinedDestinationNumber) =>
                {
                    substituted = true;
                    return GetRandomLeastBusyUacRegistrationUri(predefinedDestinationNumber);
                });

                #endregion

                #region $rand(from;to)

                str = SubstitutionProcedures.Substitute(str, "$rand(", ");", (randParams) =>
                {
                    randParams = SubstitutionProcedures.Substitute(randParams, "$", ";", GetVariable);
                    substituted = true;
                    return GetRandom(randParams);
                });

                #endregion

                #region $randdigits(6)

                str = SubstitutionProcedures.Substitute(str, "$randdigits(", ");", (randParams) =>
                 {
                     randParams = SubstitutionProcedures.Substitute(randParams, "$", ";", GetVariable);
                     substituted = true;
                     return GetRandomDigits(randParams);
                 });

                #endregion

                #region $randletters(6)
                str = SubstitutionProcedures.Substitute(str, "$randletters(", ");", ((randParams) =>
                {
                    randParams = SubstitutionProcedures.Substitute(randParams, "$", ";", GetVariable);
                    substituted = true;
                    return GetRandomLetters(randParams);
                }));
                #endregion

                #region $randchars(abcdef123;6)

                str = SubstitutionProcedures.Substitute(str, "$randchars(", ");", ((randParams) =>
                {
                    randParams = SubstitutionProcedures.Substitute(randParams, "$", ";", GetVariable);
                    substituted = true;
                    return GetRandomChars(randParams);
                }));

                #endregion

                #region randfile(directoryName/*)

                str = SubstitutionProcedures.Substitute(str, "$randfile(", ");", (randParams) =>
                {
                    randParams = SubstitutionProcedures.Substitute(randParams, "$", ";", GetVariable);
                    substituted = true;
                    return GetRandomFile(randParams);
                });

                #endregion

                #region $randswitch(...)

                str = SubstitutionProcedures.Substitute(str, "$randswitch(", ");", (randswitchParams) =>
                {
                    randswitchParams = SubstitutionProcedures.Substitute(randswitchParams, "$", ";", GetVariable);
                    substituted = true;
                    return GetRandomSwitch(randswitchParams);
                });

                #endregion

                #region $seq_sip_uri_from_csv(calleeList.csv;1)

                str = SubstitutionProcedures.Substitute(str, "$seq_sip_uri_from_csv(", ");", ((csvFileNameAndParams) =>
                {
                    substituted = true;

                    int startCsvLineIndex;
                    string repeatStr;
                    string csvFileName;
                    ParseCsvFileNameAndParams(csvFileNameAndParams, out csvFileName, out startCsvLineIndex, out repeatStr);

                    return CallXmlEngine.ReadNextSipUriFromCsv(CurrentRootNodeCallXmlLocationLocalPath, csvFileName, startCsvLineIndex, repeatStr).ToString();
                }));

                #endregion

                #region $time
                str = SubstitutionProcedures.Substitute(str, "$time(", ");", (fmt) =>
                {
                    substituted = true;
                    if (string.IsNullOrEmpty(fmt))
                    {
                        return DateTimeNow.ToString();
                    }
                    else
                    {
                        return DateTimeNow.ToString(fmt);
                    }
                });
                #endregion

                #region $timeMs
                str = SubstitutionProcedures.Substitute(str, "$timeMs(", ");", (p) =>
                {
                    substituted = true;
                    return _timeMsStopwatch.Elapsed.TotalMilliseconds.ToString();
                });
                #endregion

                #region $timeOfDayInHours
                str = SubstitutionProcedures.Substitute(str, "$timeOfDayInHours(", ");", (p) =>
                {
                    substituted = true;
                    return DateTimeNow.TimeOfDay.TotalHours.ToString();
                });
                #endregion

                #region $timeOfHourInMinutes
                str = SubstitutionProcedures.Substitute(str, "$timeOfHourInMinutes(", ");", (p) =>
                {
                    substituted = true;
                    double value = DateTimeNow.TimeOfDay.TotalMinutes;
                    value -= ((int)(value / 60)) * 60;
                    return value.ToString();
                });
                #endregion

                #region $callerIsExt(extension)
                str = SubstitutionProcedures.Substitute(str, "$callerIsExt(", ";", (extensionId) =>
                {
                    substituted = true;
                    if (SipCallNullable == null || !SipCallNullable.CallerIdIsDefinedInUasCredentialsSettings)
                    {
                        return "false";
                    }

                    return "true";
                });
                #endregion

                #region $global
                str = SubstitutionProcedures.Substitute(str, "$global.", ";", (name) =>
                {
                    substituted = true;
                    return GetGlobalVariable(name);
                });
                #endregion

                Func<string, string> variableProcessor = (name) =>
                {
                    substituted = true;
                    return GetVariable(name);
                };

                str = SubstitutionProcedures.Substitute(str, "$", ";", variableProcessor, "$");

                if (substituted == false)
                {
                    break;
                }
            }

            if (str.Contains("$"))
            {
                throw new CallXmlException("Unmatched $ character in attribute value. ; (semicolon) is missing in following expression: " + str);
            }

            return str;
        }

        private static readonly Stopwatch _timeMsStopwatch = Stopwatch.StartNew();

        private static Random _random = new Random();

        public static Random Random
        {
            get
            {
                return _random;
            }
        }

        public static void SRand(int seed)
        {
            _random = new Random(seed);
        }

        public static int GetRandomInteger(int maxExclusive)
        {
            return _random.Next(maxExclusive);
        }

        public static double GetRandomDouble()
        {
            return _random.NextDouble();
        }

        public static double GenerateExponentiallyDistributedRandomValue(double scaleParameter)
        {
            if (scaleParameter == 0)
            {
                return 0;
            }

            double uniformRandomValue = _random.NextDouble();
            if (uniformRandomValue == 0)
            {
                return 0;
            }

            return -Math.Log(uniformRandomValue) * scaleParameter;
        }

        public int ExtensionId { get; set; }

        public SrvUacFailoverManager SrvUacFailoverManager { get; set; }

        #region randomizers

        string GetRandomLeastBusyUacRegistrationUri(string predefinedDestinationNumber)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Session.GetRandomLeastBusyUacRegistrationUri(predefinedDestinationNumber = '{0}')", predefinedDestinationNumber);
            }

            var activeCalls = CallXmlEngine.SSK.Calls;
            var registerClients = CallXmlEngine.SSK.SipModule.RegisterClients.Clients;

            foreach (var rc in registerClients)
            {
                if (rc.SrvUacFailoverManager != null)
                {
                    rc.CallsCount = activeCalls.Count(call => rc.RegistrationInfo.IsUsedBySipCall_SrvUacFailoverMode(call));
                }
                else
                {
                    rc.CallsCount = activeCalls.Count(call => rc.RegistrationInfo.IsUsedBySipCall(call));
                }
            }

            DateTime currentTime = CallXmlEngine.MainViewModel.DateTimeNowNonInterrupted;
            registerClients = registerClients.Where(rc =>
            {
                if (!rc.RegistrationInfo.Enable)
                {
                    return false;
                }

                if (rc.RegistrationInfo.SingleChannel && rc.CallsCount > 0)
                {
                    return false;
                }

                if (rc.DisabledUntilThisTime != null && rc.DisabledUntilThisTime >= currentTime)
                {
                    return false;
                }

                return true;
            }).ToList();

            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "Session.GetRandomLeastBusyUacRegistrationUri: registerClients.Count = {0}", registerClients.Count);
            }

            if (registerClients.Count == 0)
            {
                throw new NoRegistrationsAvailableException("no UAC registrations available. please add or enable at least one");
            }

            var leastBusyNonRandomizedRegisterClients_A = registerClients.Where(rc => rc.RegistrationInfo.UseAsCaller).ToList();

            if (leastBusyNonRandomizedRegisterClients_A.Count == 0)
            {
                throw new NoRegistrationsAvailableException("no UAC registratiuons available where UseAsCaller = true. please add or enable at least one withg useAsCaller = true");
            }

            int minCallsCountPerRegisterClient_A = leastBusyNonRandomizedRegisterClients_A.Min(rc => rc.CallsCount);
            var leastBusyRegisterClients_A = leastBusyNonRandomizedRegisterClients_A.Where(rc => rc.CallsCount == minCallsCountPerRegisterClient_A).ToList();

            if (leastBusyRegisterClients_A.Count == 0)
            {
                throw new NoRegistrationsAvailableException();
            }

            RegisterClients.RegisterClient randomLeastBusyRegisterClient_A = leastBusyRegisterClients_A[_random.Next(leastBusyRegisterClients_A.Count)];

            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "Session.GetRandomLeastBusyUacRegistrationUri: randomLeastBusyRegisterClient_A = {0}", randomLeastBusyRegisterClient_A);
            }

            string randomLeastBusyNonRandomizedDestinationNumber;

            if (!string.IsNullOrEmpty(predefinedDestinationNumber))
            {
                randomLeastBusyNonRandomizedDestinationNumber = predefinedDestinationNumber;
            }
            else
            {
                var leastBusyNonRandomizedRegisterClients_B = registerClients.Where(rc => !ReferenceEquals(rc, randomLeastBusyRegisterClient_A) && rc.RegistrationInfo.UseAsCalled).ToList();

                if (leastBusyNonRandomizedRegisterClients_B.Count == 0)
                {
                    throw new ApplicationException("no destination UAC registration is available. please add or enable a registration with 'UseAsCalled' = 'true'");
                }

                int minCallsCountPerRegisterClient_B = leastBusyNonRandomizedRegisterClients_B.Min(rc => rc.CallsCount);
                var leastBusyRegisterClients_B = leastBusyNonRandomizedRegisterClients_B.Where(rc => rc.CallsCount == minCallsCountPerRegisterClient_B).ToList();
                if (leastBusyRegisterClients_B.Count == 0)
                {
                    throw new ApplicationException("leastBusyRegisterClients_B.Count == 0");
                }

                RegisterClients.RegisterClient randomLeastBusyRegisterClient_B = leastBusyRegisterClients_B[_random.Next(leastBusyRegisterClients_B.Count)];

                if (Logs.LogLevel_flag_debug)
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "Session.GetRandomLeastBusyUacRegistrationUri: randomLeastBusyRegisterClient_B = {0}", randomLeastBusyRegisterClient_B);
                }

                randomLeastBusyNonRandomizedDestinationNumber = randomLeastBusyRegisterClient_B.RegistrationInfo.User;
            }

            if (randomLeastBusyRegisterClient_A.SrvUacFailoverManager != null)
            {
                string proxyAddress;
                int proxyPort;
                randomLeastBusyRegisterClient_A.SrvUacFailoverManager.GetServerUriForRequest(CallXmlEngine.SSK.DateTimeUtcNow, out proxyAddress, out proxyPort);
                SrvUacFailoverManager = randomLeastBusyRegisterClient_A.SrvUacFailoverManager;
                var ret = new SipCallUri(randomLeastBusyNonRandomizedDestinationNumber, proxyAddress, proxyPort);

                string username = randomLeastBusyRegisterClient_A.RegistrationInfo.User;
                if (!string.IsNullOrEmpty(randomLeastBusyRegisterClient_A.RegistrationInfo.AuthUser))
                {
                    username = randomLeastBusyRegisterClient_A.RegistrationInfo.AuthUser;
                }

                ret = new SipCallUri(ret, username, randomLeastBusyRegisterClient_A.RegistrationInfo.Password);
                ret.ProxyAddress = proxyAddress;
                ret.ProxyPort = proxyPort;
                ret.Host = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Host;
                ret.Port = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Port;
                if (!string.IsNullOrEmpty(randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Transport))
                {
                    ret.Transport = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Transport;
                }
                ret.LocalSipPort = randomLeastBusyRegisterClient_A.RegistrationInfo.LocalSipPort;
                ret.ContactHeaderFormat = randomLeastBusyRegisterClient_A.RegistrationInfo.ContactHeaderFormat;
                ret.CallerId = "sip:" + randomLeastBusyRegisterClient_A.RegistrationInfo.User + "@" + randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Host;
                ExtensionId = randomLeastBusyRegisterClient_A.ExtensionId;
                return ret.ToString();
            }

            {
                string host = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUriForCalls.Host;
                int port = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUriForCalls.Port;
                if (string.IsNullOrEmpty(host))
                {
                    // no "to uri for calls" specified in register client
                    host = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Host;
                    port = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Port;
                }
                var ret = new SipCallUri(randomLeastBusyNonRandomizedDestinationNumber, host, port);

                string username = randomLeastBusyRegisterClient_A.RegistrationInfo.User;
                if (!string.IsNullOrEmpty(randomLeastBusyRegisterClient_A.RegistrationInfo.AuthUser))
                {
                    username = randomLeastBusyRegisterClient_A.RegistrationInfo.AuthUser;
                }

                ret = new SipCallUri(ret, username, randomLeastBusyRegisterClient_A.RegistrationInfo.Password);
                ret.ProxyAddress = randomLeastBusyRegisterClient_A.RegistrationInfo.ProxyUri.Host;
                ret.ProxyPort = randomLeastBusyRegisterClient_A.RegistrationInfo.ProxyUri.Port;
                if (!string.IsNullOrEmpty(randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Transport))
                {
                    ret.Transport = randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Transport;
                }
                ret.LocalSipPort = randomLeastBusyRegisterClient_A.RegistrationInfo.LocalSipPort;
                ret.ContactHeaderFormat = randomLeastBusyRegisterClient_A.RegistrationInfo.ContactHeaderFormat;
                ret.CallerId = "sip:" + randomLeastBusyRegisterClient_A.RegistrationInfo.User + "@" + randomLeastBusyRegisterClient_A.RegistrationInfo.ServerUri.Host;
                ExtensionId = randomLeastBusyRegisterClient_A.ExtensionId;
                return ret.ToString();
            }
        }

        private static bool IsInteger(string s)
        {
            return s.All(c => c >= '0' && c <= '9');
        }

        private bool TryGetRandom(string lboundString, string uboundString, out string result)
        {
            if (IsInteger(lboundString) && IsInteger(uboundString))
            {
                long lbound;
                long ubound;
                if (long.TryParse(lboundString, out lbound) && long.TryParse(uboundString, out ubound))
                {
                    if (ubound < lbound)
                    {
                        long tmp = ubound;
                        ubound = lbound;
                        lbound = tmp;
                    }

                    result = (_random.Next() * (long)_random.Next() % (ubound - lbound + 1) + lbound).ToString();

                    if (lboundString.Length > 1) // make '0005' == '0010' instead of '5' == '10'
                    {
                        for (int i = 0; i < lboundString.Length; i++)
                        {
                            if (lboundString[i] != '0')
                            {
                                break;
                            }
                            result = '0' + result;
                        }
                    }

                    return true;
                }
            }

            result = null;
            return false;
        }

        private string GetRandom(string randParams)
        {
            string[] parameters = randParams.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length == 1)
            {
                int paramInteger;
                if (Int32.TryParse(parameters[0], out paramInteger))
                {
                    return ((int)GenerateExponentiallyDistributedRandomValue(paramInteger)).ToString();
                }
            }
            else
            if (parameters.Length == 2)
            {
                string param_0 = parameters[0];
                string param_1 = parameters[1];
                string result;
                if (TryGetRandom(param_0, param_1, out result))
                {
                    return result;
                }

                int commonPrefixLen = 0;
                for (int i = 0; i < param_0.Length && i < param_1.Length; i++)
                {
                    if (param_0[i] != param_1[i])
                    {
                        break;
                    }

                    commonPrefixLen++;
                }

                string prefix = param_0.Substring(0, commonPrefixLen);

                param_0 = param_0.Substring(commonPrefixLen);
                param_1 = param_1.Substring(commonPrefixLen);
                if (TryGetRandom(param_0, param_1, out result))
                {
                    return prefix + result;
                }
            }

            throw new CallXmlException(string.Format("invalid random parameter '{0}'", randParams));
        }

        private string GetRandomDigits(string randParams)
        {
            int paramInteger;
            if (!Int32.TryParse(randParams, out paramInteger))
            {
                throw new CallXmlException("invalid randdigits parameter: " + randParams);
            }

            var builder = new StringBuilder();
            for (int i = 0; i < paramInteger; i++)
            {
                builder.AppendFormat("{0}", _random.Next(0, 10));
            }

            return builder.ToString();
        }

        private string GetRandomChars(string randParams)
        {
            string[] paramList = randParams.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (paramList.Length != 2)
            {
                throw new CallXmlException("invalid parameters for randchars: " + randParams);
            }

            string chars = paramList[0];
            int count;
            if (!Int32.TryParse(paramList[1], out count))
            {
                throw new CallXmlException("invalid randchars parameters: " + randParams);
            }

            var builder = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                builder.Append(chars[_random.Next(chars.Length)]);
            }
            return builder.ToString();
        }

        readonly static string _randomLettersSet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private string GetRandomLetters(string randParams)
        {
            int paramInteger;
            if (!Int32.TryParse(randParams, out paramInteger))
            {
                throw new CallXmlException("invalid randletters parameter: " + randParams);
            }

            var builder = new StringBuilder();
            for (int i = 0; i < paramInteger; i++)
            {
                builder.Append(_randomLettersSet[_random.Next(_randomLettersSet.Length)]);
            }

            return builder.ToString();
        }

        private string GetRandomFile(string randParams)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> GetRandomFile({0})", randParams);
            }

            string[] files = Directory.GetFiles(Path.GetDirectoryName(randParams), Path.GetFileName(randParams));
            if (files.Length == 0)
            {
                throw new CallXmlException(string.Format("No files in directory '{0}'", randParams));
            }

            string result = files[_random.Next(files.Length)];
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "<< GetRandomFile() returns {0}", result);
            }
            return result;
        }

        private string GetRandomSwitch(string randswitchParams)
        {
            string[] allChoices = randswitchParams.Split(',');
            string choice;

            if (allChoices.Length > 1)
            {
                choice = allChoices[_random.Next(allChoices.Length)];
            }
            else
            if (allChoices.Length == 1)
            {
                choice = allChoices[0];
            }
            else
            {
                throw new CallXmlException("no choices for 'randswitch'");
            }

            int indexOfDash = choice.IndexOf('-');
            if (indexOfDash != -1)
            {
                string fromStr = choice.Substring(0, indexOfDash);
                string toStr = choice.Substring(indexOfDash + 1);
                int from, to;
                if (int.TryParse(fromStr, out from) && int.TryParse(toStr, out to))
                {
                    return Random.Next(from, to + 1).ToString();
                }
            }

            return choice;
        }

        #endregion randomizers

        #region param

        private string GetParameterValue(XElement currentNode, string parameterName)
        {
            parameterName = parameterName.ToLower();
            string result;

            // check in cache
            if (_parameterValues.TryGetValue(parameterName, out result))
            {
                return result;
            }

            result = GetParameterValueInternal(currentNode, parameterName);
            if (result != null)
            {
                return result;
            }

            throw new CallXmlException(string.Format("parameter not found by name '{0}'", parameterName));
        }

        private string GetParameterValueInternal(XElement currentNode, string parameterName)
        {
            if (currentNode == null || currentNode.Parent == null)
            {
                return null;
            }

            foreach (XElement node in currentNode.Parent.Elements())
            {
                if (node != currentNode && node.Name == "params")
                {
                    foreach (XElement parameter in node.Elements())
                    {
                        if (parameter.Name.LocalName != "param")
                        {
                            throw new Exception("only 'param' XML nodes are allowed inside 'params'");
                        }

                        string name = (string)parameter.Attribute("name");

                        if (string.Compare(name, parameterName, true) == 0)
                        {
                            return (string)parameter.Attribute("value");
                        }
                    }
                }
            }

            string result = GetParameterValueInternal(currentNode.Parent, parameterName);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        #endregion

        #region attributes

        public string GetAttribute(XElement e, string attributeName)
        {
            XAttribute attribute = e.Attribute(attributeName);
            if (attribute == null)
            {
                throw new CallXmlException(string.Format("attribute '{0}' not found in callxml element '{1}'", attributeName, e.Name));
            }

            string value = ProcessAttributeValue(attribute.Value);
            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Trace, "<< Session.GetAttribute({0}) returns '{1}'", attributeName, value);
            }
            return value;
        }

        public string GetOptionalAttribute(XElement e, string attributeName)
        {
            if (e == null)
            {
                return null;
            }

            XAttribute attribute = e.Attribute(attributeName);
            string value = null;
            if (attribute != null)
            {
                value = ProcessAttributeValue(attribute.Value);
            }

            if (Logs.LogLevel_flag_trace)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Trace, "<< Session.GetOptionalAttribute({0}) returns '{1}'", attributeName, value);
            }
            return value;
        }

        public int GetInt32Attribute(XElement e, string attributeName)
        {
            int? value = GetOptionalInt32Attribute(e, attributeName);
            if (value == null)
            {
                throw new CallXmlException(string.Format("attribute '{0}' is required in callxml element '{1}'", attributeName, e.Name));
            }

            return value.Value;
        }

        public int? GetOptionalInt32Attribute(XElement e, string attributeName)
        {
            string str = GetOptionalAttribute(e, attributeName);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return int.Parse(str);
        }

        public double GetDoubleAttribute(XElement e, string attributeName)
        {
            return DoubleEx.Parse(GetAttribute(e, attributeName));
        }

        public double? GetOptionalDoubleAttribute(XElement e, string attributeName)
        {
            return DoubleEx.ParseNullable(GetOptionalAttribute(e, attributeName));
        }

        public TimeSpan GetTimeSpanAttribute(XElement e, string attributeName)
        {
            return TimeSpanConvertor.TimeSpanFromStr(GetAttribute(e, attributeName));
        }

        public TimeSpan? GetOptionalTimeSpanAttribute(XElement e, string attributeName)
        {
            return TimeSpanConvertor.TimeSpanFromStrNullable(GetOptionalAttribute(e, attributeName));
        }

        public string[] GetSuffixIndexedAttributesArray(XElement e, string prefix)
        {
            var list = new List<string>();

            int i = 0;
            while (true)
            {
                string fullName = prefix + i.ToString();
                string s = GetOptionalAttribute(e, fullName);
                if (s == null)
                {
                    break;
                }

                list.Add(s);
                i++;
            }

            return list.ToArray();
        }

        #endregion

        readonly Dictionary<string, CustomCdrField> _customCdrFieldValues = new Dictionary<string, CustomCdrField>();

        public void SetCustomCdrField(CustomCdrField f)
        {
            if (f == null)
            {
                throw new ArgumentNullException("f");
            }

            if (!_customCdrFieldValues.ContainsKey(f.FieldName))
            {
                _customCdrFieldValues.Add(f.FieldName, f);
            }
            else
            {
                _customCdrFieldValues[f.FieldName] = f;
            }

            Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, ">> Session.SetCustomCdrField() '{0}' = '{1}'", f.FieldName, f.FieldValue);

            // The call's CDR row (CSV, reports) carries the session's custom fields.
            if (SipCallNullable != null)
            {
                SipCallNullable.CallViewModel.CustomCdrFields = _customCdrFieldValues.Values.ToList();
            }
        }

        public string GetCustomCdrField(string fieldName)
        {
            CustomCdrField value;
            if (_customCdrFieldValues.TryGetValue(fieldName, out value))
            {
                return value.FieldValue;
            }

            return null;
        }

        public List<CustomCdrField> CustomCdrFieldValues { get { return _customCdrFieldValues.OrderBy(x => x.Key).Select(x => x.Value).ToList(); } }

        #region Session time

        DateTime? _maxAnsweredTimeoutUtc;
        Action _maxAnsweredTimeHandler;

        public void SetMaxAnsweredTimer_WhenCallAnswered(TimeSpan maxAnsweredTime, Action maxAnsweredTimeHandler)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.callxml, this, LogLevel.Debug, "initializing 'maxansweredtime' timer: {0}", maxAnsweredTime);
            }

            _maxAnsweredTimeoutUtc = CallXmlEngine.SSK.DateTimeUtcNow + maxAnsweredTime;
            _maxAnsweredTimeHandler = maxAnsweredTimeHandler;
        }

        public void RaiseMaxAnsweredTimeHandler_IfNeeded()
        {
            if (_maxAnsweredTimeoutUtc != null)
            {
                DateTime now = CallXmlEngine.SSK.DateTimeUtcNow;
                if (now > _maxAnsweredTimeoutUtc)
                {
                    _maxAnsweredTimeoutUtc = null;

                    try
                    {
                        _maxAnsweredTimeHandler();
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "raising call max answered time event");
                    }
                }
            }
        }

        #endregion

        private class ExecuteNodesOperation : Operation
        {
            CallXmlSession _session;
            XNode _currentNode;

            public ExecuteNodesOperation(CallXmlSession session, XElement element, AsyncCallback userCallback, bool executeChildrenOrElementItself)
                : base(userCallback)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element");
                }

                if (!session._executeNodesOperations.ContainsKey(element))
                {
                    session._executeNodesOperations.Add(element, this);
                }
                else
                {
                    session._executeNodesOperations[element] = this;
                }

                // if (executeChildrenOrElementItself == true): nodes = all descendants of 'element'
                // otherwise: nodes = [element]
                if (executeChildrenOrElementItself)
                {
                    foreach (XNode node in element.DescendantNodes())
                    {
                        if (node is XElement)
                        {
                            _currentNode = (XElement)node;
                            break;
                        }
                    }

                    if (_currentNode == null)
                    {
                        userCallback(this);
                        return;
                    }
                }
                else
                {
                    _currentNode = element;
                }

                _session = session;
                ExecuteCurrentNode();
            }

            private void ExecuteCurrentNode()
            {
                // If it is not an element (ex. comment), just continue.
                if (_currentNode is XElement)
                {
                    XElement currentElement = (XElement)_currentNode;

                    if ((string)currentElement.Attribute("enabled") == "false")
                    {
                        GotoNextNode(false);
                        return;
                    }

                    CallXmlAction action = null;
                    string name = null;
                    try
                    {
                        name = currentElement.Name.LocalName.ToLower();
                        Type actionType;
                        if (CallXmlActions.ActionsByTag.TryGetValue(name, out actionType))
                        {
                            var action_ctor_tracker = new DelaysTracker("action_ctor_" + name);
                            action = (CallXmlAction)Activator.CreateInstance(actionType);
                            action_ctor_tracker.End(30, 250);

                            _session._currentNode = currentElement;
                            if (Logs.LogLevel_flag_debug)
                            {
                                string attributes = "";
                                foreach (XAttribute attribute in currentElement.Attributes())
                                {
                                    attributes += string.Format("'{0}' = '{1}'; ", attribute.Name, attribute.Value);
                                }

                                Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, ">> Action.BeginExecute({0}, {1}) params: {2}", this, action, attributes);
                            }

                            try
                            {
                                var action_BeginExecute_tracker = new DelaysTracker("action_BeginExecute_" + name);
                                // when performing a CallXML action, any exception should be caught
                                action.BeginExecute(_session, currentElement, ar =>
                                {
                                    try
                                    {
                                        if (Logs.LogLevel_flag_debug)
                                        {
                                            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, ">> Action.EndExecute({0}, {1})", this, action);
                                        }
                                        action.EndExecute(ar);
                                    }
                                    catch (Exception exc)
                                    {
                                        _session.OnExceptionInCallXmlAction(exc, action, currentElement);
                                        return;
                                    }

                                    if (!_session._isDisposed)
                                    {
                                        bool enqueue = !ar.CompletedSynchronously;
                                        GotoNextNode(enqueue);
                                    }
                                    else
                                    {
                                        if (Logs.LogLevel_flag_debug)
                                        {
                                            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "not going to next node after action {0}: session is disposed", action);
                                        }
                                    }
                                });
                                action_BeginExecute_tracker.End(30, 250);
                            }
                            catch (Exception exc)
                            {
                                _session.OnExceptionInCallXmlAction(exc, action, currentElement);
                                return;
                            }
                        }
                        else
                        {
                            switch (currentElement.Name.LocalName)
                            {
                                case "on":
                                case "callgroups":
                                case "else":
                                case "elseif":
                                    GotoNextNode(false);
                                    break;

                                case "function":
                                    string functionName = (string)currentElement.Attribute("name");
                                    if (string.IsNullOrEmpty(functionName))
                                    {
                                        throw new CallXmlException(string.Format("function must have a non-empty name attribute: {0}", currentElement));
                                    }
                                    if (_session.LoadedFunctionsByName.ContainsKey(functionName))
                                    {
                                        _session.LoadedFunctionsByName[functionName] = currentElement;
                                        if (Logs.LogLevel_flag_debug)
                                        {
                                            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "replaced function '{0}' in list", functionName);
                                        }
                                    }
                                    else
                                    {
                                        _session.LoadedFunctionsByName.Add(functionName, currentElement);
                                        if (Logs.LogLevel_flag_debug)
                                        {
                                            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "added function '{0}' in list", functionName);
                                        }
                                    }

                                    GotoNextNode(false);
                                    break;

                                case "params":
                                    foreach (XElement e in currentElement.Elements("param"))
                                    {
                                        var name2 = (string)e.Attribute("name");
                                        if (name2 == null)
                                        {
                                            throw new CallXmlException("'name' is not found for 'param'");
                                        }

                                        var value2 = (string)e.Attribute("value");
                                        if (value2 == null)
                                        {
                                            throw new CallXmlException("'value' is not found for 'param'");
                                        }

                                        name2 = name2.ToLower();

                                        if (_session._parameterValues.ContainsKey(name2))
                                        {
                                            _session._parameterValues[name2] = value2;
                                            if (Logs.LogLevel_flag_debug)
                                            {
                                                Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "replaced param {0}={1}", name2, value2);
                                            }
                                        }
                                        else
                                        {
                                            _session._parameterValues.Add(name2, value2);
                                            if (Logs.LogLevel_flag_debug)
                                            {
                                                Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "added param {0}={1}", name2, value2);
                                            }
                                        }
                                    }

                                    GotoNextNode(false);
                                    break;

                                case "include":
                                    {
                                        var httpUrl = _session.GetOptionalAttribute(currentElement, "httpUrl");
                                        if (!string.IsNullOrEmpty(httpUrl))
                                        {
                                            var wc = new WebClient();
                                            wc.DownloadStringAsync(new Uri(httpUrl));
                                            wc.DownloadStringCompleted += (s, e) =>
                                            {
                                                try
                                                {
                                                    if (e.Error != null)
                                                    {
                                                        Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Error, "could not download included script from '{0}': {1}", httpUrl, e.Error);
                                                    }
                                                    else
                                                    {
                                                        if (Logs.LogLevel_flag_debug)
                                                        {
                                                            Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "loaded included CallXML file from {0}:\r\n{1}", httpUrl, e.Result);
                                                        }

                                                        StaticObjects.Processor.Enqueue(() =>
                                                        {
                                                            if (!_session._isDisposed)
                                                            {
                                                                ExecuteIncludedCallXml(XDocument.Parse(e.Result), null);
                                                            }
                                                        });
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    Logs.OnException(exc, _session, "processing HTTP GET response with included script");
                                                }
                                            };
                                        }
                                        else
                                        {
                                            string includedCallXmlValue = _session.GetAttribute(currentElement, "value");
                                            string includedCallXmlCache = _session.GetOptionalAttribute(currentElement, "cache");
                                            string includedCallXmlFileName = Path.Combine(_session.CurrentRootNodeCallXmlLocationLocalPath, includedCallXmlValue);
                                            XDocument includedCallXml = _session.CallXmlEngine.CallXmlFileCache.ReadXmlFileSyncOrGetCachedImmediately(includedCallXmlFileName, includedCallXmlCache);
                                            if (Logs.LogLevel_flag_debug)
                                            {
                                                Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Debug, "loaded included CallXML file from {0}:\r\n{1}", includedCallXmlFileName, includedCallXml);
                                            }

                                            ExecuteIncludedCallXml(includedCallXml, includedCallXmlFileName);
                                        }
                                        break;
                                    }

                                default:
                                    throw new CallXmlException(string.Format("invalid CallXML tag '{0}'", currentElement.Name));
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (exc is CsvEofException)
                        {
                            if (Logs.LogLevel_flag_trace)
                            {
                                Logs.WriteToLog(LogModule.callxml, _session, LogLevel.Trace, "disposing session because there is nothing else to read from CSV");
                            }

                            _session.Dispose();
                            return;
                        }
                        else
                        {
                            _session.OnException(exc, string.Format("executing action {0}", name));
                        }
                    }
                }
                else
                {
                    GotoNextNode(false);
                }
            }

            private void ExecuteIncludedCallXml(XDocument includedCallXml, string includedCallXmlFileName)
            {
                string oldRootNodeCallXmlLocationLocalPath = _session.CurrentRootNodeCallXmlLocationLocalPath;
                if (includedCallXmlFileName != null)
                {
                    _session.CurrentRootNodeCallXmlLocationLocalPath = Path.GetDirectoryName(includedCallXmlFileName);
                }

                _session.ExecuteNodes(includedCallXml.Root, _session.CurrentRootNodeCallXmlLocationLocalPath, (ar2) =>
                {
                    _session.EndExecuteNodes(ar2);
                    _session.CurrentRootNodeCallXmlLocationLocalPath = oldRootNodeCallXmlLocationLocalPath;
                    GotoNextNode(false);
                });
            }

            private void GotoNextNode(bool enqueue)
            {
                if (enqueue)
                {
                    StaticObjects.Processor.Enqueue(() =>
                    {
                        if (_currentNode.NextNode == null)
                        {
                            OnEndOnNodes();
                            return;
                        }
                        else
                        {
                            _currentNode = _currentNode.NextNode;
                            ExecuteCurrentNode();
                        }
                    });

                    return;
                }

                if (_currentNode.NextNode == null)
                {
                    base.completedSynchronously = true;
                    OnEndOnNodes();
                    return;
                }
                else
                {
                    _currentNode = _currentNode.NextNode;
                    ExecuteCurrentNode();
                }
            }

            void OnEndOnNodes()
            {
                ExecuteNodesOperation operation;
                if (_session._executeNodesOperations.TryGetValue(_currentNode.Parent, out operation))
                {
                    _session._executeNodesOperations.Remove(_currentNode.Parent);
                }
                else
                {
                    operation = this;
                }

                operation.DoCallback();
            }
        }
    }
}
