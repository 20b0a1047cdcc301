// Stands in for the native media gateway DLL (the SIP/RTP engine behind MediaGatewayDLL): the SIP
// session (dialog) of one call, as ISIPUserAgent to the host, reporting to the host's
// ISIPUserAgentManager; incoming INVITEs (with the digest challenge for originators that
// authenticate by user and password) reach IMediaGatewayController.OnCreatedSession_UAS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace SeldaLix.MediaGatewayStandIn
{
    public partial class MediaGateway
    {
        void OnIncomingInvite(SipMessage m, IPEndPoint from)
        {
            var toTag = SipMessage.NewTag();
            var fromUri = SipMessage.GetUri(m.Headers["From"]);
            var toUri = SipMessage.GetUri(m.Headers["To"]);
            if (_hostQueueDelayMs > 5000)
            {
                Respond(m, from, 503, "Service Unavailable (overloaded)", toTag);
                return;
            }
            if (ActiveSessionsCount >= GetMaxReceivedAndCreatedCallsCount())
            {
                Respond(m, from, 503, "Service Unavailable (licence limit)", toTag);
                Controller.LW();
                return;
            }
            var authUser = Authenticate(m);
            if (authUser == "")
            {
                Respond(m, from, 403, "Forbidden", toTag);
                return;
            }
            // A call that no originator or DID claims (by IP, caller ID, called ID or DID) must
            // authenticate by user and password; only the softswitch has originators to ask.
            if (authUser == null && AuthServer != null && ProductInfo.ProductIsSeldalixSoftswitch
                && !AuthServer.AcceptInviteFromOriginatorWithFurtherAuthentication(from.Address.ToString(), fromUri, toUri, m.Headers["TestCallFrom"] != null))
            {
                var h = new SipHeaders();
                h.Add("WWW-Authenticate", NewChallenge(LocalAddress));
                Respond(m, from, 401, "Unauthorized", toTag, h);
                return;
            }
            var remoteAgent = SdpAgent.CreateRemote(m.CallId, m.Body);
            if (!string.IsNullOrWhiteSpace(m.Body) && remoteAgent.Remote == null)
            {
                Respond(m, from, 488, "Not Acceptable Here", toTag);
                return;
            }
            var ua = new SipUserAgent(this, false, m.CallId, from)
            {
                Invite = m,
                LocalTag = toTag,
                RemoteTag = m.FromTag,
                LocalUri = toUri,
                RemoteUri = fromUri,
                RemoteTarget = SipMessage.GetUri(m.Headers["Contact"]) ?? fromUri,
                RemoteCSeq = m.CSeqNumber,
                RemoteAgent = remoteAgent,
                LocalUriHeader = m.Headers["To"] + ";tag=" + toTag,
                RemoteUriHeader = m.Headers["From"],
            };
            Respond(m, from, 100, "Trying", null);
            ua.Deferred = new List<Action>();
            ISIPUserAgentManager manager;
            ISDPAgent localAgent;
            string name;
            try
            {
                Controller.OnCreatedSession_UAS(ua, remoteAgent, fromUri, from.Address.ToString(), LocalAddress, toUri,
                    ua.RemoteTarget, m.Headers, authUser, m.CallId, out manager, out localAgent, out name);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "incoming call {0} refused: {1}", m.CallId, e.Message);
                if (!ua.IsTerminated)
                    ua.Terminate(StatusCode.ServerInternalError, e.Message, null, false, 500, "Server Internal Error");
                return;
            }
            if (ua.IsTerminated)
                return;
            if (manager == null)
            {
                ua.Terminate(StatusCode.ServiceUnavailable, "no session manager", null, false, 503, "Service Unavailable");
                return;
            }
            ua.Manager = manager;
            if (localAgent != null) ua.LocalAgent = (SdpAgent)localAgent;
            if (name != null) ua.Name = name;
            // what the host did to the session inside OnCreatedSession_UAS runs now that its
            // manager and local agent are known
            var deferred = ua.Deferred;
            ua.Deferred = null;
            foreach (var a in deferred)
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "incoming call {0}: {1}", m.CallId, e.Message);
                }
            }
        }
    }

    /// <summary>
    /// One SIP session (INVITE dialog), caller side (UAC) or called side (UAS).
    /// </summary>
    public class SipUserAgent : ISIPUserAgent
    {
        enum State { Calling, Early, Answered, Confirmed, Terminated }

        readonly MediaGateway _mg;
        public readonly bool IsUac;
        public readonly string CallId;
        readonly IPEndPoint _remote;
        public string SessionName;
        public ISIPUserAgentManager Manager;
        public SdpAgent LocalAgent;
        public SdpAgent RemoteAgent;
        public SipMessage Invite;
        public string LocalTag = SipMessage.NewTag(), RemoteTag;
        public string LocalUri, RemoteUri, RemoteTarget, ContactUser;
        public string LocalUriHeader, RemoteUriHeader;
        public int LocalCSeq, RemoteCSeq;
        State _state = State.Calling;
        public List<Action> Deferred;

        bool Defer(Action action)
        {
            if (Deferred == null)
                return false;
            Deferred.Add(action);
            return true;
        }
        string _authUser, _authPassword;
        bool _authTried, _cancelled, _endedLocally, _answerSent;
        ClientTransaction _inviteTx;
        SipMessage _finalResponse;
        SipMessage _lastAck;

        public SipUserAgent(MediaGateway mg, bool isUac, string callId, IPEndPoint remote)
        {
            _mg = mg;
            IsUac = isUac;
            CallId = callId;
            _remote = remote;
            mg.Sessions[callId] = this;
        }

        public bool IsTerminated { get { return _state == State.Terminated; } }

        public override string ToString()
        {
            return SessionName ?? CallId;
        }

        #region ISIPUserAgent

        public void ChangeEarlyStatusUAS(StatusCode status, string text, IMessageHeaders headers)
        {
            lock (_mg.Sync)
            {
                if (Defer(() => ChangeEarlyStatusUAS(status, text, headers)))
                    return;
                if (IsUac || _state == State.Terminated || _state == State.Confirmed || _state == State.Answered)
                    throw new InvalidOperationException(string.Format("session {0} is not an unanswered incoming call", this));
                var code = (int)status;
                if (code >= 300)
                {
                    EndSession(status, text, headers);
                    return;
                }
                string body = null;
                if (LocalAgent != null && (code == 183 || code >= 200))
                {
                    if (RemoteAgent.Remote != null)
                    {
                        if (!_answerSent)
                        {
                            string error;
                            body = LocalAgent.MakeAnswer(RemoteAgent.Remote, out error);
                            if (body == null)
                            {
                                Terminate(StatusCode.NotAcceptableHere, error, null, false, 488, "Not Acceptable Here");
                                throw new InvalidOperationException("488 Not Acceptable Here: " + error);
                            }
                            _answerSent = true;
                        }
                        else
                            body = LocalAgent.Sdp;
                    }
                    else if (code >= 200)
                        body = LocalAgent.MakeOffer();
                }
                var extra = SipHeaders.From(headers);
                if (code >= 200)
                    extra.Add("Contact", _mg.ContactHeader(SipMessage.GetUser(LocalUri)));
                var r = _mg.Respond(Invite, _remote, code, string.IsNullOrEmpty(text) ? DefaultReason(code) : text, LocalTag, extra, body);
                if (code >= 200)
                {
                    _finalResponse = r;
                    _state = State.Answered;
                    RetransmitFinalResponse(500);
                }
                else
                    _state = State.Early;
            }
        }

        static string DefaultReason(int code)
        {
            switch (code)
            {
                case 180: return "Ringing";
                case 183: return "Session Progress";
                case 200: return "OK";
                case 302: return "Moved Temporarily";
                case 486: return "Busy Here";
                case 487: return "Request Terminated";
                case 488: return "Not Acceptable Here";
                case 500: return "Server Internal Error";
                case 503: return "Service Unavailable";
                case 603: return "Decline";
                default: return ((StatusCode)code).ToString();
            }
        }

        double _answeredAt;

        void RetransmitFinalResponse(double interval)
        {
            if (interval == 500)
                _answeredAt = _mg.Now;
            _mg.SetTimer(interval, () =>
            {
                if (_state != State.Answered)
                    return;
                if (_mg.Now - _answeredAt > 32000)
                {
                    // no ACK for 32 s: the session ends
                    SendInDialogRequest("BYE", null, null, null);
                    Terminate(StatusCode.RequestTerminated, "no ACK", null, false);
                    return;
                }
                _mg.Send(_finalResponse, _remote);
                RetransmitFinalResponse(Math.Min(interval * 2, 4000));
            });
        }

        /// <summary>
        /// Ends the session: a final response (status, 603 for a success status) to an unanswered
        /// incoming call, CANCEL to an unanswered outgoing one, BYE to an answered one.
        /// </summary>
        public void EndSession(StatusCode status, string causeText, IMessageHeaders headers)
        {
            lock (_mg.Sync)
            {
                if (Defer(() => EndSession(status, causeText, headers)))
                    return;
                if (_state == State.Terminated)
                    return;
                _endedLocally = true;
                if (!IsUac && (_state == State.Calling || _state == State.Early))
                {
                    var code = (int)status >= 300 ? (int)status : 603;
                    Terminate(status, causeText, null, false, code, string.IsNullOrEmpty(causeText) ? DefaultReason(code) : causeText, SipHeaders.From(headers));
                    return;
                }
                if (IsUac && (_state == State.Calling || _state == State.Early))
                {
                    _cancelled = true;
                    SendCancel();
                    Terminate(status, causeText, null, false);
                    return;
                }
                SendInDialogRequest("BYE", SipHeaders.From(headers), null, null);
                Terminate(status, causeText, null, false);
            }
        }

        public void SendRefer(string referTo, string referredBy, IReferer referer)
        {
            lock (_mg.Sync)
            {
                var h = new SipHeaders();
                h.Add("Refer-To", referTo.StartsWith("<") ? referTo : "<" + referTo + ">");
                if (!string.IsNullOrEmpty(referredBy))
                    h.Add("Referred-By", referredBy.StartsWith("<") ? referredBy : "<" + referredBy + ">");
                SendInDialogRequest("REFER", h, null, null);
            }
        }

        public void RedirectUsing302(string toURI)
        {
            lock (_mg.Sync)
            {
                if (Defer(() => RedirectUsing302(toURI)))
                    return;
                if (IsUac || _state == State.Terminated || _state == State.Answered || _state == State.Confirmed)
                    throw new InvalidOperationException(string.Format("session {0} is not an unanswered incoming call", this));
                _endedLocally = true;
                var h = new SipHeaders();
                h.Add("Contact", toURI.StartsWith("<") ? toURI : "<" + toURI + ">");
                Terminate((StatusCode)302, "redirected to " + toURI, null, false, 302, "Moved Temporarily", h);
            }
        }

        public void SendInfo(string messageBody, string contentType)
        {
            lock (_mg.Sync)
            {
                SendInDialogRequest("INFO", null, messageBody, contentType ?? "text/plain");
            }
        }

        /// <summary>
        /// Sends UPDATE with a new offer of the local SDP agent; the answer is applied.
        /// </summary>
        public void SendUpdateRequest()
        {
            lock (_mg.Sync)
            {
                if (LocalAgent == null)
                    throw new InvalidOperationException("no local SDP agent");
                SendInDialogRequest("UPDATE", null, LocalAgent.MakeOffer(), "application/sdp");
            }
        }

        public void SendByeRequest()
        {
            EndSession(StatusCode.OK, null, null);
        }

        public string Name
        {
            set { SessionName = value; }
        }

        /// <summary>
        /// Swaps the local SDP agent and the session manager; in an answered session a new local
        /// agent is offered with a re-INVITE.
        /// </summary>
        public void Change(ISDPAgent newLocalSDPAgent, ISIPUserAgentManager newManager)
        {
            lock (_mg.Sync)
            {
                if (newManager != null)
                    Manager = newManager;
                var agent = (SdpAgent)newLocalSDPAgent;
                if (agent == null || agent == LocalAgent)
                    return;
                LocalAgent = agent;
                if (_state == State.Confirmed)
                    SendInDialogRequest("INVITE", null, agent.MakeOffer(), "application/sdp");
            }
        }

        /// <summary>
        /// Sends a request in the session: the first line of requestMessage is the method, the
        /// lines after it are headers, and what follows an empty line is the body.
        /// </summary>
        public void SendCustomRequest(string requestMessage)
        {
            lock (_mg.Sync)
            {
                var text = requestMessage.Replace("\r\n", "\n");
                int blank = text.IndexOf("\n\n", StringComparison.Ordinal);
                var head = (blank < 0 ? text : text.Substring(0, blank)).Split('\n');
                var body = blank < 0 ? null : text.Substring(blank + 2).Replace("\n", "\r\n");
                var h = new SipHeaders();
                string contentType = null;
                foreach (var line in head.Skip(1))
                {
                    int c = line.IndexOf(':');
                    if (c <= 0) continue;
                    var n = line.Substring(0, c).Trim();
                    var v = line.Substring(c + 1).Trim();
                    if (string.Equals(SipHeaders.FullName(n), "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = v;
                    else h.Add(n, v);
                }
                SendInDialogRequest(head[0].Trim().Split(' ')[0].ToUpperInvariant(), h, string.IsNullOrEmpty(body) ? null : body, contentType ?? "text/plain");
            }
        }

        public void SetDigestAuthentication(string user, string password)
        {
            _authUser = user;
            _authPassword = password;
        }

        public ISDPAgent RemoteSDPAgent
        {
            get { return RemoteAgent; }
        }

        #endregion

        #region caller side

        public void SendInitialInvite(SipHeaders headers)
        {
            LocalCSeq = 1;
            LocalUriHeader = "<" + LocalUri + ">;tag=" + LocalTag;
            RemoteUriHeader = "<" + RemoteUri + ">";
            var m = NewRequest("INVITE", LocalCSeq);
            m.Headers.Add("Contact", _mg.ContactHeader(ContactUser ?? SipMessage.GetUser(LocalUri)));
            m.Headers.Add("Allow", "INVITE, ACK, CANCEL, BYE, INFO, REFER, NOTIFY, OPTIONS, UPDATE");
            foreach (var h in headers.List)
            {
                if (h.Key.Equals("From", StringComparison.OrdinalIgnoreCase))
                {
                    LocalUriHeader = h.Value + ";tag=" + LocalTag;
                    m.Headers.Set("From", LocalUriHeader);
                }
                else if (h.Key.Equals("To", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("Contact", StringComparison.OrdinalIgnoreCase))
                {
                    if (h.Key.Equals("To", StringComparison.OrdinalIgnoreCase)) RemoteUriHeader = h.Value;
                    m.Headers.Set(h.Key, h.Value);
                }
                else
                    m.Headers.Add(h.Key, h.Value);
            }
            if (LocalAgent != null)
            {
                m.Headers.Add("Content-Type", "application/sdp");
                m.Body = LocalAgent.MakeOffer();
            }
            Invite = m;
            _inviteTx = _mg.SendRequest(m, _remote, OnInviteResponse);
        }

        SipMessage NewRequest(string method, int cseq)
        {
            var m = new SipMessage { IsRequest = true, Method = method, RequestUri = RemoteTarget };
            m.Headers.Add("Via", _mg.ViaHeader(SipMessage.NewBranch()));
            m.Headers.Add("Max-Forwards", "70");
            m.Headers.Add("From", LocalUriHeader);
            m.Headers.Add("To", RemoteTag == null ? RemoteUriHeader : SipMessage.GetParam(RemoteUriHeader, "tag") == null ? RemoteUriHeader + ";tag=" + RemoteTag : RemoteUriHeader);
            m.Headers.Add("Call-ID", CallId);
            m.Headers.Add("CSeq", cseq + " " + method);
            return m;
        }

        void OnInviteResponse(SipMessage r)
        {
            if (_state == State.Terminated && !(_cancelled && r.StatusCode >= 200 && r.StatusCode < 300))
                return;
            if (r.StatusCode < 200)
            {
                if (r.ToTag != null) RemoteTag = r.ToTag;
                if (_state == State.Calling) _state = State.Early;
                if (r.StatusCode > 100 && LocalAgent != null)
                {
                    var sdp = SdpInfo.Parse(r.Body);
                    if (sdp != null)
                    {
                        RemoteAgent = SdpAgent.CreateRemote(CallId, r.Body);
                        LocalAgent.ApplyAnswer(sdp);
                    }
                }
                Callback(m => m.OnProvisionalResponse((StatusCode)r.StatusCode, r.ReasonPhrase, r.Headers));
                return;
            }
            if (r.StatusCode < 300)
            {
                RemoteTag = r.ToTag;
                RemoteUriHeader = r.Headers["To"];
                var contact = SipMessage.GetUri(r.Headers["Contact"]);
                if (!string.IsNullOrEmpty(contact)) RemoteTarget = contact;
                SendAck(r.CSeqNumber, null);
                if (_cancelled)
                {
                    // answered after CANCEL: hang up
                    SendInDialogRequest("BYE", null, null, null);
                    return;
                }
                var sdp = SdpInfo.Parse(r.Body);
                if (sdp != null && LocalAgent != null)
                {
                    RemoteAgent = SdpAgent.CreateRemote(CallId, r.Body);
                    LocalAgent.ApplyAnswer(sdp);
                }
                _state = State.Confirmed;
                Callback(m => m.OnConnected(r.Headers));
                return;
            }
            if ((r.StatusCode == 401 || r.StatusCode == 407) && !_authTried && _authUser != null && _authPassword != null)
            {
                _authTried = true;
                var challenge = r.Headers[r.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate"];
                var m = NewRequest("INVITE", ++LocalCSeq);
                foreach (var h in Invite.Headers.List)
                    if (!new[] { "Via", "CSeq", "Max-Forwards", "From", "To", "Call-ID" }.Contains(h.Key, StringComparer.OrdinalIgnoreCase))
                        m.Headers.Add(h.Key, h.Value);
                m.Headers.Add(r.StatusCode == 401 ? "Authorization" : "Proxy-Authorization", Digest.BuildCredentials(challenge, _authUser, _authPassword, "INVITE", m.RequestUri));
                m.Body = Invite.Body;
                Invite = m;
                _inviteTx = _mg.SendRequest(m, _remote, OnInviteResponse);
                return;
            }
            Terminate((StatusCode)r.StatusCode, r.ReasonPhrase, r.Headers, true);
        }

        void SendAck(int cseq, string body)
        {
            var ack = NewRequest("ACK", cseq);
            if (body != null)
            {
                ack.Headers.Add("Content-Type", "application/sdp");
                ack.Body = body;
            }
            _lastAck = ack;
            _mg.Send(ack, _remote);
        }

        void SendCancel()
        {
            var c = new SipMessage { IsRequest = true, Method = "CANCEL", RequestUri = Invite.RequestUri };
            c.Headers.Add("Via", Invite.Headers.GetAll("Via")[0]);
            c.Headers.Add("Max-Forwards", "70");
            c.Headers.Add("From", Invite.Headers["From"]);
            c.Headers.Add("To", Invite.Headers["To"]);
            c.Headers.Add("Call-ID", CallId);
            c.Headers.Add("CSeq", Invite.CSeqNumber + " CANCEL");
            _mg.SendRequest(c, _remote, r => { });
            // the INVITE transaction ends with 487 (acknowledged by the transaction) or times out
            _mg.SetTimer(32000, () => _mg.Sessions.Remove(CallId));
        }

        /// <summary>
        /// A response with no transaction: a retransmitted 2xx of the INVITE is acknowledged again.
        /// </summary>
        public void OnStrayResponse(SipMessage r)
        {
            if (r.CSeqMethod == "INVITE" && r.StatusCode >= 200 && r.StatusCode < 300 && _lastAck != null)
                _mg.Send(_lastAck, _remote);
        }

        #endregion

        #region in-dialog requests

        void SendInDialogRequest(string method, SipHeaders headers, string body, string contentType)
        {
            var m = NewRequest(method, ++LocalCSeq);
            if (method == "INVITE")
                m.Headers.Add("Contact", _mg.ContactHeader(SipMessage.GetUser(LocalUri)));
            if (headers != null)
                foreach (var h in headers.List)
                    m.Headers.Add(h.Key, h.Value);
            if (body != null)
            {
                m.Headers.Add("Content-Type", contentType);
                m.Body = body;
            }
            _mg.SendRequest(m, _remote, r =>
            {
                if ((method == "INVITE" || method == "UPDATE") && r.StatusCode >= 200 && r.StatusCode < 300 && LocalAgent != null)
                {
                    var sdp = SdpInfo.Parse(r.Body);
                    if (sdp != null) LocalAgent.ApplyAnswer(sdp);
                }
                if (method == "INVITE" && r.StatusCode >= 200 && r.StatusCode < 300)
                    SendAck(r.CSeqNumber, null);
                if (method == "BYE" && r.StatusCode >= 200)
                    _mg.Sessions.Remove(CallId);
            });
        }

        public void OnRequest(SipMessage m, IPEndPoint from)
        {
            if (_state == State.Answered && m.Method != "ACK" && m.Method != "CANCEL" && m.CSeqNumber > Invite.CSeqNumber)
            {
                // a later request of the remote side means that it got the 2xx (its ACK was lost)
                _state = State.Confirmed;
                Callback(x => x.OnConnected(m.Headers));
            }
            switch (m.Method)
            {
                case "ACK":
                    if (_state == State.Answered && m.CSeqNumber == Invite.CSeqNumber)
                    {
                        _state = State.Confirmed;
                        var sdp = SdpInfo.Parse(m.Body);
                        if (sdp != null && LocalAgent != null && RemoteAgent.Remote == null)
                        {
                            RemoteAgent = SdpAgent.CreateRemote(CallId, m.Body);
                            LocalAgent.ApplyAnswer(sdp);
                        }
                        Callback(x => x.OnConnected(m.Headers));
                    }
                    return;
                case "CANCEL":
                    _mg.Respond(m, from, 200, "OK", LocalTag);
                    if (!IsUac && (_state == State.Calling || _state == State.Early))
                        Terminate(StatusCode.RequestTerminated, "cancelled", m.Headers, true, 487, "Request Terminated");
                    return;
                case "BYE":
                    _mg.Respond(m, from, 200, "OK", LocalTag);
                    Terminate(StatusCode.OK, "BYE", m.Headers, true);
                    _mg.Sessions.Remove(CallId);
                    return;
                case "INVITE":
                case "UPDATE":
                    if (m.Method == "INVITE" && m.CSeqNumber <= RemoteCSeq)
                        return;
                    RemoteCSeq = m.CSeqNumber;
                    string body = null;
                    var offer = SdpInfo.Parse(m.Body);
                    if (offer != null && LocalAgent != null)
                    {
                        string error;
                        RemoteAgent = SdpAgent.CreateRemote(CallId, m.Body);
                        body = LocalAgent.MakeAnswer(offer, out error);
                        if (body == null)
                        {
                            _mg.Respond(m, from, 488, "Not Acceptable Here", LocalTag);
                            return;
                        }
                    }
                    var h = new SipHeaders();
                    h.Add("Contact", _mg.ContactHeader(SipMessage.GetUser(LocalUri)));
                    _mg.Respond(m, from, 200, "OK", LocalTag, h, body);
                    Callback(x => x.OnReceivedReInvite(m.Headers));
                    return;
                case "INFO":
                    _mg.Respond(m, from, 200, "OK", LocalTag);
                    Callback(x => x.OnReceivedInfo(m.Body, m.Headers["Content-Type"]));
                    return;
                case "REFER":
                    var referTo = SipMessage.GetUri(m.Headers["Refer-To"]);
                    var referredBy = SipMessage.GetUri(m.Headers["Referred-By"]);
                    var referee = new Referee(this, m, from);
                    Callback(x => x.OnReceivedRefer(referTo, referredBy, referee));
                    if (!referee.Answered)
                        referee.AnswerReferTransaction(StatusCode.Accepted, "Accepted");
                    return;
                default:
                    _mg.Respond(m, from, 200, "OK", LocalTag);
                    return;
            }
        }

        /// <summary>
        /// The REFER that this session received: answered by the host, its progress sent as NOTIFY.
        /// </summary>
        class Referee : IReferee
        {
            readonly SipUserAgent _ua;
            readonly SipMessage _refer;
            readonly IPEndPoint _from;
            public bool Answered;

            public Referee(SipUserAgent ua, SipMessage refer, IPEndPoint from)
            {
                _ua = ua;
                _refer = refer;
                _from = from;
            }

            public void AnswerReferTransaction(StatusCode statusCode, string statusText)
            {
                lock (_ua._mg.Sync)
                {
                    if (Answered) return;
                    Answered = true;
                    _ua._mg.Respond(_refer, _from, (int)statusCode, statusText ?? DefaultReason((int)statusCode), _ua.LocalTag);
                }
            }

            public void Notify(EventSubscriptionState state, StatusCode statusCode, string statusText)
            {
                lock (_ua._mg.Sync)
                {
                    var h = new SipHeaders();
                    h.Add("Event", "refer");
                    h.Add("Subscription-State", state == EventSubscriptionState.Terminated ? "terminated;reason=noresource" : state.ToString().ToLowerInvariant());
                    _ua.SendInDialogRequest("NOTIFY", h, string.Format("SIP/2.0 {0} {1}\r\n", (int)statusCode, statusText ?? DefaultReason((int)statusCode)), "message/sipfrag;version=2.0");
                }
            }
        }

        #endregion

        void Callback(Action<ISIPUserAgentManager> call)
        {
            if (Manager == null || _endedLocally)
                return;
            try
            {
                call(Manager);
            }
            catch (Exception e)
            {
                _mg.Log(LogLevel.Warning, "session {0}: host callback: {1}", this, e);
            }
        }

        /// <summary>
        /// Ends the session here: sends the final response (for an unanswered incoming call),
        /// tells the manager (unless the host ended it) and destroys the media.
        /// </summary>
        public void Terminate(StatusCode status, string text, SipHeaders headers, bool byRemoteSide, int finalResponse = 0, string reason = null, SipHeaders responseHeaders = null)
        {
            if (_state == State.Terminated)
                return;
            _state = State.Terminated;
            if (finalResponse > 0)
                _mg.Respond(Invite, _remote, finalResponse, reason, LocalTag, responseHeaders);
            Callback(m => m.OnTerminated(status, text, headers, byRemoteSide));
            if (LocalAgent != null && LocalAgent.Term != null)
                LocalAgent.Term.Destroy();
            if (byRemoteSide || !IsUac || !_cancelled)
                _mg.SetTimer(32000, () => { SipUserAgent s; if (_mg.Sessions.TryGetValue(CallId, out s) && s == this) _mg.Sessions.Remove(CallId); });
        }
    }
}
