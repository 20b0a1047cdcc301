// Stands in for the native media gateway DLL (the SIP/RTP engine behind MediaGatewayDLL): the
// engine object (IMediaGateway) with its SIP transport over UDP, client transactions with
// retransmission, the event pump that runs the host's callbacks in HandleEvents, the registrar
// (digest through IRegisterAuthServer), the UAC registrations and the freeware licence mode.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SeldaLix.RFC2327;

namespace SeldaLix.MediaGatewayStandIn
{
    public partial class MediaGateway : IMediaGateway
    {
        public const int BadLicenceErrorCode = -16012031;
        public const int CantOpenPortErrorCode = -16012033;
        /// <summary>
        /// The freeware mode's limits (the stand-in holds no licence key and accepts none).
        /// </summary>
        public const int FreewareMaxParallelCalls = 10;
        public const int FreewareSessionsPerSecond = 15;
        public static string Capabilities { get { return "FREEWARE;SPS=" + FreewareSessionsPerSecond; } }

        public readonly IMediaGatewayController Controller;
        public readonly IRegisterAuthServer AuthServer;
        public readonly string LocalAddress;
        public readonly int LocalPort;
        public readonly MediaThread Media = new MediaThread();
        /// <summary>
        /// Held while the engine works (events, timers, the host's calls), so the host may call
        /// it from any thread.
        /// </summary>
        public readonly object Sync = new object();
        readonly Socket _socket;
        readonly Thread _receiveThread;
        readonly ConcurrentQueue<Action> _events = new ConcurrentQueue<Action>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly List<KeyValuePair<double, Action>> _timers = new List<KeyValuePair<double, Action>>();
        readonly Dictionary<string, ClientTransaction> _transactions = new Dictionary<string, ClientTransaction>();
        readonly Dictionary<string, KeyValuePair<double, SipMessage>> _sentResponses = new Dictionary<string, KeyValuePair<double, SipMessage>>();
        public readonly Dictionary<string, SipUserAgent> Sessions = new Dictionary<string, SipUserAgent>();
        readonly Dictionary<string, double> _nonces = new Dictionary<string, double>();
        readonly Dictionary<IRegisterClientEventHandler, RegisterClient> _registerClients = new Dictionary<IRegisterClientEventHandler, RegisterClient>();
        int _nextRtpPort = 16384 + 2 * new Random().Next(0, 4000);
        int _hostQueueDelayMs;
        volatile bool _destroyed;

        public static MediaGateway Create(IMediaGatewayController controller, IRegisterAuthServer registerAuthServer, ISettings settings, bool dontRetryToOpenLocalSipPort)
        {
            foreach (var key in new[] { SettingsNames.LicenseKey, SettingsNames.LicenseProgram0 })
                if (!string.IsNullOrWhiteSpace(settings.GetStringSettingsValue(key)))
                    throw new COMException("the licence key is not valid", BadLicenceErrorCode);
            string address = null;
            SettingsNames localIpAddress;
            if (Enum.TryParse("LocalIpAddress", out localIpAddress))
                address = settings.GetStringSettingsValue(localIpAddress);
            if (string.IsNullOrWhiteSpace(address))
                address = "127.0.0.1";
            return new MediaGateway(controller, registerAuthServer, address.Trim(), settings.GetInt32SettingsValue(SettingsNames.LocalSIPPort, 5060));
        }

        public MediaGateway(IMediaGatewayController controller, IRegisterAuthServer registerAuthServer, string localAddress, int localPort)
        {
            Controller = controller;
            AuthServer = registerAuthServer;
            LocalAddress = localAddress;
            _socket = NewUdpSocket();
            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Parse(localAddress), localPort));
            }
            catch (SocketException e)
            {
                _socket.Close();
                Media.Stop();
                throw new COMException(string.Format("can not open local SIP port {0}:{1}: {2}", localAddress, localPort, e.Message), CantOpenPortErrorCode);
            }
            LocalPort = ((IPEndPoint)_socket.LocalEndPoint).Port;
            SessionDescription.LocalIpAddressForSdp = localAddress;
            _receiveThread = new Thread(Receive) { IsBackground = true, Name = "media gateway stand-in: SIP" };
            _receiveThread.Start();
            Log(LogLevel.Info, "SIP on udp {0}:{1} (freeware mode: {2} parallel calls)", LocalAddress, LocalPort, FreewareMaxParallelCalls);
        }

        public double Now { get { return _clock.Elapsed.TotalMilliseconds; } }

        public void Log(LogLevel level, string format, params object[] args)
        {
            try
            {
                if (level <= Controller.GetLogLevel())
                    Controller.WriteToLog(LogModule.MW1, "mg", args.Length == 0 ? format : string.Format(format, args), level);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs an action in the host's thread (in HandleEvents).
        /// </summary>
        public void Post(Action action)
        {
            _events.Enqueue(action);
            _signal.Set();
        }

        public void SetTimer(double delayMs, Action action)
        {
            _timers.Add(new KeyValuePair<double, Action>(Now + delayMs, action));
        }

        #region IMediaGateway

        public void Destroy()
        {
            lock (Sync)
            {
                if (_destroyed)
                    return;
                foreach (var c in _registerClients.Values.ToList())
                    c.Stop();
                foreach (var s in Sessions.Values.ToList())
                    s.EndSession(StatusCode.ServiceUnavailable, "engine destroyed", null);
                _destroyed = true;
                _socket.Close();
                Media.Stop();
            }
        }

        public void EnableAudioDevice(bool enable)
        {
            if (enable)
                throw new NotSupportedException("the sound card module is not available");
        }

        public IHeadsetTerm CreateHeadset(string address)
        {
            throw new NotSupportedException("the headset (sound card module) is not available");
        }

        // Simulated loss: Receive drops this share of the SIP packets (all with total loss), the media thread the RTP share.
        double _sipLossShare;
        volatile bool _sipTotalLoss;
        readonly Random _sipLossRandom = new Random();

        public void SimulateSipPacketsLoss(double share)
        {
            _sipLossShare = share;
        }

        public void SimulateSipPacketsLoss(bool totalLoss)
        {
            _sipTotalLoss = totalLoss;
        }

        public void SimulateRtpPacketsLoss(double share)
        {
            Media.RtpLossShare = share;
        }

        public int GetMaxParallelCallsCount()
        {
            return FreewareMaxParallelCalls;
        }

        public int GetMaxReceivedAndCreatedCallsCount()
        {
            return 2 * FreewareMaxParallelCalls;
        }

        public void HandleEvents(int timeoutMs, int hostQueueCount, int hostQueueDelayMs)
        {
            _hostQueueDelayMs = hostQueueDelayMs;
            if (_events.IsEmpty)
                _signal.WaitOne(Math.Max(0, timeoutMs));
            lock (Sync)
            {
                Action a;
                for (int i = 0; i < 2000 && _events.TryDequeue(out a); i++)
                {
                    try
                    {
                        a();
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "error in event: {0}", e);
                    }
                }
                var now = Now;
                var due = _timers.Where(t => t.Key <= now).ToList();
                _timers.RemoveAll(t => t.Key <= now);
                foreach (var t in due)
                {
                    try
                    {
                        t.Value();
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "error in timer: {0}", e);
                    }
                }
                foreach (var tx in _transactions.Values.ToList())
                    tx.OnTimer(now);
                foreach (var k in _sentResponses.Where(x => x.Value.Key < now).Select(x => x.Key).ToList())
                    _sentResponses.Remove(k);
            }
        }

        public void ReportMainThreadIsAlive(string description)
        {
        }

        public IRtpProxy CreateRtpProxy(string name)
        {
            return new RtpProxy(this, name);
        }

        public ILocalRTPTerm CreateLocalRTPTermOnRemoteSDPOffer(string name, string sdpSessionName, ILocalRTPTermEventHandler eventHandler, SessionDescription remoteSdpOffer, RtpTermCreationParameters parameters, string debugParameters)
        {
            parameters = parameters ?? new RtpTermCreationParameters();
            SdpAgent.AssertCodecIsAvailable(parameters);
            if (remoteSdpOffer.PayloadType != PayloadType.G711U && remoteSdpOffer.PayloadType != PayloadType.G711A)
                throw new NotSupportedException(string.Format("codec {0} is not available (G.711 u-law and A-law only)", remoteSdpOffer.PayloadType));
            var term = new RtpTerm(this, name, eventHandler, parameters, !parameters.DisableRtp);
            term.Codec = remoteSdpOffer.PayloadType;
            term.SetRemote(remoteSdpOffer.ConnectionAddress, remoteSdpOffer.MediaPort);
            return term;
        }

        public ICachedAudioFile CreateCachedAudioFile(string name, byte[] data, int flags, string parameters, out string errorMessage)
        {
            errorMessage = "audio verification is not available";
            return null;
        }

        public IOfflineAudioVerifier CreateOfflineAudioVerifier(string name, string callId, int maxTimeMs, int payloadType, IAudioVerificationVisualizer visualizer)
        {
            throw new NotSupportedException("audio verification is not available");
        }

        public IRealtimeAudioVerifier CreateRealtimeAudioVerifier(string name, string callId, ICachedAudioFile referenceFile, int payloadType, float confidenceThreshold, int maxTimeBeforeMatchMs,
            IRealtimeAudioVerifierEventHandler eventHandler, bool forPopupMode, IAudioVerificationVisualizer visualizer, string parameters, IRealtimeAudioVerifierIndividual individual)
        {
            throw new NotSupportedException("audio verification is not available");
        }

        public IRealtimeAudioVerifierIndividual CreateRealtimeAudioVerifierIndividual(string serialized)
        {
            throw new NotSupportedException("audio verification is not available");
        }

        public ISDPAgent CreateLocalSDPAgent(string name, RtpTermCreationParameters parameters, ILocalRTPTermEventHandler eventHandler)
        {
            parameters = parameters ?? new RtpTermCreationParameters();
            SdpAgent.AssertCodecIsAvailable(parameters);
            return new SdpAgent(name, new RtpTerm(this, name, eventHandler, parameters, !parameters.DisableRtp), parameters);
        }

        public ISIPUserAgent CreateSession_UAC(string name, string callId, string fromUri, string toUri, string requestUri, string targetAddress, int targetPort,
            string authUserName, string authPassword, IMessageHeaders headers, string contactUser, ISDPAgent localSDPAgent, ISIPUserAgentManager sipUAManager)
        {
            lock (Sync)
            {
                AssertCallsLimit();
                IPAddress ip;
                if (!IPAddress.TryParse(targetAddress, out ip))
                    ip = Dns.GetHostAddresses(targetAddress).First(x => x.AddressFamily == AddressFamily.InterNetwork);
                var ua = new SipUserAgent(this, true, string.IsNullOrEmpty(callId) ? Guid.NewGuid().ToString("N") + "@" + LocalAddress : callId, new IPEndPoint(ip, targetPort <= 0 ? 5060 : targetPort))
                {
                    Manager = sipUAManager,
                    LocalAgent = (SdpAgent)localSDPAgent,
                    LocalUri = fromUri,
                    RemoteUri = toUri,
                    RemoteTarget = string.IsNullOrEmpty(requestUri) ? toUri : requestUri,
                    ContactUser = contactUser
                };
                ua.Name = name;
                ua.SetDigestAuthentication(authUserName, authPassword);
                ua.SendInitialInvite(SipHeaders.From(headers));
                return ua;
            }
        }

        public void StartRegistration(IRegisterClientEventHandler handler, string user, string authUser, string password, string registrarAddress, int registrarPort, int expiresS)
        {
            lock (Sync)
            {
                StopRegistration(handler);
                var c = new RegisterClient(this, handler, user, string.IsNullOrEmpty(authUser) ? user : authUser, password, registrarAddress, registrarPort <= 0 ? 5060 : registrarPort, expiresS <= 0 ? 3600 : expiresS);
                _registerClients[handler] = c;
                c.Send(c.Expires);
            }
        }

        public void StopRegistration(IRegisterClientEventHandler handler)
        {
            lock (Sync)
            {
                RegisterClient c;
                if (_registerClients.TryGetValue(handler, out c))
                {
                    _registerClients.Remove(handler);
                    c.Stop();
                }
            }
        }

        #endregion

        public int ActiveSessionsCount
        {
            get { return Sessions.Values.Count(s => !s.IsTerminated); }
        }

        public void AssertCallsLimit()
        {
            if (ActiveSessionsCount >= GetMaxReceivedAndCreatedCallsCount())
            {
                Controller.LW();
                throw new InsufficientResourcesException(string.Format("the number of calls is limited by the licence (freeware: {0} parallel calls)", FreewareMaxParallelCalls));
            }
        }

        public Socket OpenRtpSocket(string address, int forcedPort)
        {
            var s = NewUdpSocket();
            var ip = IPAddress.Parse(address);
            if (forcedPort > 0)
            {
                s.Bind(new IPEndPoint(ip, forcedPort));
                return s;
            }
            for (int i = 0; ; i++)
            {
                lock (this)
                {
                    _nextRtpPort += 2;
                    if (_nextRtpPort > 32766) _nextRtpPort = 16384;
                }
                try
                {
                    s.Bind(new IPEndPoint(ip, _nextRtpPort));
                    return s;
                }
                catch (SocketException)
                {
                    if (i > 100) { s.Close(); throw; }
                }
            }
        }

        /// <summary>
        /// A UDP socket that can not share its port (Mono would let a second socket bind it).
        /// </summary>
        static Socket NewUdpSocket()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            return s;
        }

        #region transport

        void Receive()
        {
            var buffer = new byte[65536];
            while (!_destroyed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = _socket.ReceiveFrom(buffer, ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (_destroyed) return;
                    continue;
                }
                if (n < 8) continue;
                if (_sipTotalLoss || _sipLossRandom.NextDouble() < _sipLossShare) continue;
                var text = Encoding.UTF8.GetString(buffer, 0, n);
                var endPoint = (IPEndPoint)from;
                PacketAnalyser.Capture(buffer, n, endPoint.Address.ToString(), endPoint.Port, LocalAddress, LocalPort);
                Post(() => OnDatagram(text, endPoint));
            }
        }

        public void Send(SipMessage m, IPEndPoint to)
        {
            if (_destroyed) return;
            var text = m.ToString();
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                // taken before it goes: the answer can be received (and taken) before SendTo returns
                PacketAnalyser.Capture(bytes, bytes.Length, LocalAddress, LocalPort, to.Address.ToString(), to.Port);
                _socket.SendTo(bytes, to);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "sending to {0}: {1}", to, e.Message);
                return;
            }
            try
            {
                Controller.OnTransmittedSipMessage(text, "<" + to + ">", to.Address.ToString(), to.Port, m.CallId, m.FirstLine,
                    m.IsRequest ? m.Method : m.CSeqMethod, m.IsRequest ? 0 : m.StatusCode, m.IsRequest);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "OnTransmittedSipMessage: {0}", e);
            }
        }

        void OnDatagram(string text, IPEndPoint from)
        {
            if (_destroyed) return;
            SipMessage m;
            try
            {
                m = SipMessage.Parse(text);
                if (m.CallId == null || m.Headers["CSeq"] == null) throw new FormatException("no Call-ID or CSeq");
            }
            catch (Exception e)
            {
                Log(LogLevel.Debug, "bad SIP message from {0}: {1}", from, e.Message);
                return;
            }
            var method = m.IsRequest ? m.Method : m.CSeqMethod;
            if (!Controller.OnReceivedSipMessage(text, "<" + from + ">", from.Address.ToString(), from.Port, m.CallId, m.FirstLine, method, m.IsRequest ? 0 : m.StatusCode, m.IsRequest))
                return;
            if (!m.IsRequest)
            {
                ClientTransaction tx;
                if (m.TopViaBranch != null && _transactions.TryGetValue(m.TopViaBranch + m.CSeqMethod, out tx))
                    tx.OnResponse(m);
                else
                {
                    SipUserAgent ua;
                    if (Sessions.TryGetValue(m.CallId, out ua))
                        ua.OnStrayResponse(m);
                }
                return;
            }
            // a retransmitted request gets the response that was sent for it
            KeyValuePair<double, SipMessage> sent;
            if (m.Method != "ACK" && m.TopViaBranch != null && _sentResponses.TryGetValue(m.TopViaBranch + m.Method, out sent))
            {
                Send(sent.Value, from);
                return;
            }
            SipUserAgent session;
            Sessions.TryGetValue(m.CallId, out session);
            if (m.Method == "INVITE" && m.ToTag == null)
            {
                if (session == null)
                    OnIncomingInvite(m, from);
                return;
            }
            if (session != null)
            {
                session.OnRequest(m, from);
                return;
            }
            switch (m.Method)
            {
                case "ACK":
                    return;
                case "REGISTER":
                    OnRegister(m, from);
                    return;
                case "OPTIONS":
                    Respond(m, from, 200, "OK", null);
                    return;
                default:
                    Respond(m, from, 481, "Call/Transaction Does Not Exist", null);
                    Controller.OnProcessedReceivedSipRequestWithError(text, "<" + from + ">", from.Address.ToString(), from.Port, m.Method);
                    return;
            }
        }

        /// <summary>
        /// Builds the response to a request (Via, From, To, Call-ID, CSeq copied; the To tag added
        /// when given), sends it to where the request came from and keeps it for retransmissions.
        /// </summary>
        public SipMessage Respond(SipMessage request, IPEndPoint to, int status, string reason, string toTag, SipHeaders extraHeaders = null, string body = null, string contentType = null)
        {
            var r = new SipMessage { StatusCode = status, ReasonPhrase = reason };
            foreach (var via in request.Headers.GetAll("Via"))
                r.Headers.Add("Via", via);
            r.Headers.Add("From", request.Headers["From"]);
            var toHeader = request.Headers["To"];
            if (toTag != null && SipMessage.GetParam(toHeader, "tag") == null)
                toHeader += ";tag=" + toTag;
            r.Headers.Add("To", toHeader);
            r.Headers.Add("Call-ID", request.CallId);
            r.Headers.Add("CSeq", request.Headers["CSeq"]);
            r.Headers.Add("Server", "SeldaLix media gateway stand-in");
            if (extraHeaders != null)
                foreach (var h in extraHeaders.List)
                    r.Headers.Add(h.Key, h.Value);
            if (body != null)
            {
                r.Headers.Add("Content-Type", contentType ?? "application/sdp");
                r.Body = body;
            }
            Send(r, to);
            if (request.TopViaBranch != null && request.Method != "ACK")
                _sentResponses[request.TopViaBranch + request.Method] = new KeyValuePair<double, SipMessage>(Now + 32000, r);
            return r;
        }

        public string ViaHeader(string branch)
        {
            return string.Format("SIP/2.0/UDP {0}:{1};branch={2};rport", LocalAddress, LocalPort, branch);
        }

        public string ContactHeader(string user)
        {
            return string.Format("<sip:{0}{1}:{2}>", string.IsNullOrEmpty(user) ? "" : user + "@", LocalAddress, LocalPort);
        }

        public ClientTransaction SendRequest(SipMessage request, IPEndPoint to, Action<SipMessage> onResponse)
        {
            var tx = new ClientTransaction(this, request, to, onResponse);
            // keyed by branch and method: a CANCEL has its INVITE's branch, and both transactions live
            _transactions[request.TopViaBranch + request.Method] = tx;
            Send(request, to);
            return tx;
        }

        public void RemoveTransaction(ClientTransaction tx)
        {
            _transactions.Remove(tx.Request.TopViaBranch + tx.Request.Method);
        }

        #endregion

        #region digest (server side)

        public string NewChallenge(string realm)
        {
            var nonce = Guid.NewGuid().ToString("N");
            _nonces[nonce] = Now + 300000;
            return string.Format("Digest realm=\"{0}\", nonce=\"{1}\", algorithm=MD5, qop=\"auth\"", realm, nonce);
        }

        public bool NonceIsValid(string nonce)
        {
            double until;
            return _nonces.TryGetValue(nonce, out until) && until > Now;
        }

        /// <summary>
        /// The user that the request's credentials authenticate (their password from
        /// IRegisterAuthServer.GetUserPassword), null when it has none, "" when they are wrong.
        /// </summary>
        public string Authenticate(SipMessage request)
        {
            var credentials = request.Headers["Authorization"] ?? request.Headers["Proxy-Authorization"];
            if (credentials == null)
                return null;
            var p = Digest.ParseParameters(credentials);
            string user;
            if (!p.TryGetValue("username", out user) || user == "")
                return "";
            var password = AuthServer == null ? null : AuthServer.GetUserPassword(user);
            return Digest.Verify(p, password, request.Method, NonceIsValid) ? user : "";
        }

        #endregion

        #region registrar

        void OnRegister(SipMessage m, IPEndPoint from)
        {
            var user = Authenticate(m);
            if (user == null)
            {
                var h = new SipHeaders();
                h.Add("WWW-Authenticate", NewChallenge(LocalAddress));
                Respond(m, from, 401, "Unauthorized", SipMessage.NewTag(), h);
                return;
            }
            if (user == "")
            {
                Respond(m, from, 403, "Forbidden", SipMessage.NewTag());
                return;
            }
            var contact = m.Headers["Contact"];
            int expires = 3600;
            var e = SipMessage.GetParam(contact, "expires") ?? m.Headers["Expires"];
            if (e != null) int.TryParse(e.Trim(), out expires);
            string reqHost; int reqPort;
            SipMessage.GetHostPort(m.RequestUri, out reqHost, out reqPort);
            var contactUri = contact == null || contact.Trim() == "*" ? "" : SipMessage.GetUri(contact);
            var status = AuthServer.OnUserRegistered(user, contactUri, expires, m.CallId, reqHost, LocalPort);
            if (status != StatusCode.Null && status != StatusCode.OK)
            {
                Respond(m, from, (int)status, status.ToString(), SipMessage.NewTag());
                return;
            }
            var rh = new SipHeaders();
            if (contactUri != "")
                rh.Add("Contact", "<" + contactUri + ">;expires=" + expires);
            Respond(m, from, 200, "OK", SipMessage.NewTag(), rh);
        }

        #endregion
    }

    /// <summary>
    /// A request sent and waiting for its final response: retransmitted (500 ms doubling to 4 s)
    /// until a response comes, answered with 408 after 32 s; a non-2xx final response to INVITE
    /// is acknowledged here.
    /// </summary>
    public class ClientTransaction
    {
        readonly MediaGateway _mg;
        public readonly SipMessage Request;
        readonly IPEndPoint _to;
        readonly Action<SipMessage> _onResponse;
        double _deadline;
        double _next, _interval = 500;
        bool _gotResponse;

        public ClientTransaction(MediaGateway mg, SipMessage request, IPEndPoint to, Action<SipMessage> onResponse)
        {
            _mg = mg;
            Request = request;
            _to = to;
            _onResponse = onResponse;
            _deadline = mg.Now + 32000;
            _next = mg.Now + _interval;
        }

        public void OnTimer(double now)
        {
            if (now >= _deadline)
            {
                _mg.RemoveTransaction(this);
                var timeout = new SipMessage { StatusCode = 408, ReasonPhrase = "Request Timeout", Headers = Request.Headers };
                _onResponse(timeout);
                return;
            }
            if (!_gotResponse && now >= _next)
            {
                _interval = Math.Min(_interval * 2, 4000);
                _next = now + _interval;
                _mg.Send(Request, _to);
            }
        }

        public void OnResponse(SipMessage response)
        {
            _gotResponse = true;
            if (response.StatusCode < 200 && Request.Method == "INVITE")
                _deadline = _mg.Now + 180000;
            if (response.StatusCode >= 200)
            {
                _mg.RemoveTransaction(this);
                if (Request.Method == "INVITE" && response.StatusCode >= 300)
                {
                    var ack = new SipMessage { IsRequest = true, Method = "ACK", RequestUri = Request.RequestUri };
                    ack.Headers.Add("Via", Request.Headers.GetAll("Via")[0]);
                    ack.Headers.Add("Max-Forwards", "70");
                    ack.Headers.Add("From", Request.Headers["From"]);
                    ack.Headers.Add("To", response.Headers["To"]);
                    ack.Headers.Add("Call-ID", Request.CallId);
                    ack.Headers.Add("CSeq", Request.CSeqNumber + " ACK");
                    _mg.Send(ack, _to);
                }
            }
            _onResponse(response);
        }
    }

    /// <summary>
    /// A UAC registration: REGISTER with digest, refreshed before it expires, retried after 30 s
    /// when it fails; its status goes to the host's IRegisterClientEventHandler.
    /// </summary>
    public class RegisterClient
    {
        readonly MediaGateway _mg;
        readonly IRegisterClientEventHandler _handler;
        readonly string _user, _authUser, _password, _registrar;
        readonly IPEndPoint _to;
        public readonly int Expires;
        readonly string _callId = Guid.NewGuid().ToString("N");
        readonly string _fromTag = SipMessage.NewTag();
        int _cseq;
        bool _stopped;
        int _generation;

        public RegisterClient(MediaGateway mg, IRegisterClientEventHandler handler, string user, string authUser, string password, string registrarAddress, int registrarPort, int expires)
        {
            _mg = mg;
            _handler = handler;
            _user = user;
            _authUser = authUser;
            _password = password;
            _registrar = registrarAddress;
            IPAddress ip;
            if (!IPAddress.TryParse(registrarAddress, out ip))
                ip = Dns.GetHostAddresses(registrarAddress).First(x => x.AddressFamily == AddressFamily.InterNetwork);
            _to = new IPEndPoint(ip, registrarPort);
            Expires = expires;
        }

        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            Send(0);
        }

        public void Send(int expires, string authorizationHeaderName = null, string credentials = null)
        {
            var generation = ++_generation;
            var uri = "sip:" + _registrar + (_to.Port == 5060 ? "" : ":" + _to.Port);
            var m = new SipMessage { IsRequest = true, Method = "REGISTER", RequestUri = uri };
            m.Headers.Add("Via", _mg.ViaHeader(SipMessage.NewBranch()));
            m.Headers.Add("Max-Forwards", "70");
            m.Headers.Add("From", string.Format("<sip:{0}@{1}>;tag={2}", _user, _registrar, _fromTag));
            m.Headers.Add("To", string.Format("<sip:{0}@{1}>", _user, _registrar));
            m.Headers.Add("Call-ID", _callId);
            m.Headers.Add("CSeq", ++_cseq + " REGISTER");
            m.Headers.Add("Contact", _mg.ContactHeader(_user));
            m.Headers.Add("Expires", expires.ToString(CultureInfo.InvariantCulture));
            if (credentials != null)
                m.Headers.Add(authorizationHeaderName, credentials);
            _mg.SendRequest(m, _to, r => OnResponse(m, r, expires, credentials != null, generation));
        }

        void OnResponse(SipMessage request, SipMessage r, int expires, bool withCredentials, int generation)
        {
            if (r.StatusCode < 200 || (_stopped && expires != 0))
                return;
            if ((r.StatusCode == 401 || r.StatusCode == 407) && !withCredentials && _password != null)
            {
                var challenge = r.Headers[r.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate"];
                Send(expires, r.StatusCode == 401 ? "Authorization" : "Proxy-Authorization", Digest.BuildCredentials(challenge, _authUser, _password, "REGISTER", request.RequestUri));
                return;
            }
            if (expires == 0)
                return;
            try
            {
                if (r.StatusCode >= 200 && r.StatusCode < 300)
                {
                    int granted = expires;
                    var e = SipMessage.GetParam(r.Headers["Contact"], "expires") ?? r.Headers["Expires"];
                    if (e != null) int.TryParse(e.Trim(), out granted);
                    _handler.OnStatusChanged(StatusCode.OK, "registered");
                    _mg.SetTimer(Math.Max(1, granted) * 800.0, () => { if (!_stopped && generation == _generation) Send(Expires); });
                }
                else
                {
                    _handler.OnStatusChanged((StatusCode)r.StatusCode, r.StatusCode + " " + r.ReasonPhrase);
                    _mg.SetTimer(30000, () => { if (!_stopped && generation == _generation) Send(Expires); });
                }
            }
            catch (Exception exc)
            {
                _mg.Log(LogLevel.Warning, "registration status handler: {0}", exc);
            }
        }
    }
}
