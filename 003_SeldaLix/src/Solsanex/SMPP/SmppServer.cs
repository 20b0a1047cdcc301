/*
 * Runs an SMPP server: it binds a TCP listening socket, accepts connections in a background loop,
 * turns each one into a session and an SmppServerClient, and passes each client's PDU events on
 * through the server's own public events. The _stopped flag (1 stopped, 0 started or starting) is
 * switched with Interlocked, so at most one start claims the server and a stop only proceeds while
 * it is running. StopAsync cancels _cancel, whose registration in AcceptConnections runs
 * StopInternal to close the socket and dispose every client, then awaits the accept loop. Clients
 * join _connectedClients once their connection is created and leave it when they disconnect, when
 * setup fails or when the server stops; the list is always used under a lock on itself.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.PDU;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP
{
    /// <summary>
    /// SMPP server
    /// </summary>
    public sealed class SmppServer : ILogProvider, IDisposable
    {
        /// <summary>
        /// Occurs when the server is started
        /// </summary>
        public event EventHandler evServerStarted;
        /// <summary>
        /// Occurs when the client is connected
        /// </summary>
        public event ClientConnectedEventHandler evClientConnected;

        /// <summary>
        /// Occurs when the client is disconnected
        /// </summary>
        public event ClientDisconnectedEventHandler evClientDisconnected;

        /// <summary>
        /// Occurs when the client sends <see cref="Bind"/> PDU
        /// </summary>
        public event ClientBindEventHandler evClientBind;

        /// <summary>
        /// Occurs when the client sends <see cref="OutBind"/> PDU
        /// </summary>
        public event ClientOutBindEventHandler evClientOutBind;
        /// <summary>
        /// Occurs when the client sends <see cref="UnBind"/> PDU
        /// </summary>
        public event ClientUnBindEventHandler evClientUnBind;
        /// <summary>
        /// Occurs when the client sends <see cref="SubmitSm"/> PDU
        /// </summary>
        public event ClientSubmitSmEventHandler evClientSubmitSm;
        /// <summary>
        /// Occurs when the client sends <see cref="SubmitMulti"/> PDU
        /// </summary>
        public event ClientSubmitMultiEventHandler evClientSubmitMulti;
        /// <summary>
        /// Occurs when the client sends <see cref="DataSm"/> PDU
        /// </summary>
        public event ClientDataSmEventHandler evClientDataSm;
        /// <summary>
        /// Occurs when the client sends <see cref="QuerySm"/> PDU
        /// </summary>
        public event ClientQuerySmEventHandler evClientQuerySm;
        /// <summary>
        /// Occurs when the client sends <see cref="CancelSm"/> PDU
        /// </summary>
        public event ClientCancelSmEventHandler evClientCancelSm;
        /// <summary>
        /// Occurs when the client sends <see cref="ReplaceSm"/> PDU
        /// </summary>
        public event ClientReplaceSmEventHandler evClientReplaceSm;
        /// <summary>
        /// Occurs when the client sends <see cref="EnquireLink"/> PDU
        /// </summary>
        public event ClientEnquireLinkEventHandler evClientEnquireLink;
        /// <summary>
        /// When this obsolete event has subscribers, OnClientCertificateValidation returns the
        /// Accepted value their handlers set instead of doing its own policy check.
        /// </summary>
        [Obsolete("Use ConnectionOptions.Ssl.ValidateCertificate instead.")]
        public event EventHandler<CertificateValidationEventArgs> evClientCertificateValidation;

        /// <summary>
        /// Application provided function to handle incoming connections before any SMPP processing has been done.
        /// </summary>
        public Func<EndPoint, bool> FirewallHandlerAsv;

        /// <summary>
        /// Bind target for the first start only; later starts bind ActualEndpoint, so a server
        /// started on port 0 gets the same system-assigned port again when restarted.
        /// </summary>
        private readonly IPEndPoint _endPoint;
        /// <summary>
        /// Created on each start, closed by StopInternal, and disposed and nulled by StopAsync or
        /// AbortStart.
        /// </summary>
        private Socket _serverSocket;
        /// <summary>
        /// Linked to the caller's start token, so cancelling either that token or this source (from
        /// StopAsync) stops the accept loop.
        /// </summary>
        private CancellationTokenSource _cancel;
        private string _name;

        /// <summary>
        /// Guarded by locking the list itself; readers outside the lock get a snapshot through
        /// ConnectedClients.
        /// </summary>
        private readonly List<SmppServerClient> _connectedClients = new List<SmppServerClient>();
        private Task _listenTask;
        /// <summary>
        /// Shared by all instances to number default names, e.g. the first server is named
        /// "SmppServer1" and the second "SmppServer2".
        /// </summary>
        private static int s_serverId;
        /// <summary>
        /// Starts at 1 so the first StartInternal can claim it with CompareExchange(0, 1).
        /// </summary>
        private int _stopped = 1;

        [Obsolete("Use ConnectionOptions.ServerCertificate instead.")]
        public X509Certificate ServerCertificate
        {
            // Stored on ConnectionOptions, so assigning a new ConnectionOptions object discards a
            // certificate set here.
            get => ConnectionOptions.ServerCertificate;
            set => ConnectionOptions.ServerCertificate = value;
        }

        [Obsolete("Use ConnectionOptions.Ssl.EnabledSslProtocols instead.")]
        public SslProtocols EnabledSslProtocols
        {
            // Reads None while no SSL options exist, even though no protocol has been chosen.
            get => ConnectionOptions.Ssl?.EnabledSslProtocols ?? SslProtocols.None;
            set
            {
                // The first set creates the SSL options and wires their validation callback to
                // OnClientCertificateValidation, so the obsolete evClientCertificateValidation
                // event keeps working.
                if (ConnectionOptions.Ssl == null)
                {
                    ConnectionOptions.Ssl = new SslConnectionOptions
                    {
                        ValidateCertificate = OnClientCertificateValidation
                    };
                }
                ConnectionOptions.Ssl.EnabledSslProtocols = value;
            }
        }

        /// <summary>
        /// Name of the server
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                // Every name change replaces Logger, so a custom Logger assigned earlier is
                // overwritten when Name is set afterwards.
                Logger = LogManager.GetLogger(_name);
            }
        }

        /// <summary>
        /// Gets list of connected clients
        /// </summary>
        public IReadOnlyList<SmppServerClient> ConnectedClients
        {
            get
            {
                lock (_connectedClients)
                {
                    // Returns a copy so callers can enumerate it while clients connect and
                    // disconnect on other threads.
                    return _connectedClients.ToArray();
                }
            }
        }

        /// <summary>
        /// Server connection options
        /// </summary>
        public SmppServerConnectionOptions ConnectionOptions { get; set; }

        /// <summary>
        /// Endpoint that server network socket is bound to. Null if server is not started.
        /// </summary>
        public EndPoint ActualEndpoint { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmppServer"/> class with the specified IP endpoint.
        /// </summary>
        /// <param name="endPoint">A <see cref="IPEndPoint"/> to "listen" for incoming connections</param>
        public SmppServer(IPEndPoint endPoint)
        {
            _endPoint = endPoint;

            var id = Interlocked.Increment(ref s_serverId);
            Name = $"{GetType().Name}{id}";
            Logger = LogManager.GetLogger(Name);
            // Default options; replace or change them before starting, because each new connection
            // reads them when it is created.
            ConnectionOptions = new SmppServerConnectionOptions();
        }

        /// <summary>
        /// Gets or sets log engine
        /// </summary>
        public ILog Logger { get; set; }

        /// <summary>
        /// Starts <see cref="SmppServer"/>
        /// </summary>
        [Obsolete("Use StartAsync method instead.")]
        public void Start()
        {
            // Runs the whole start synchronously on the caller's thread, including up to about a
            // minute of bind retries.
            StartInternal(CancellationToken.None);
        }

        /// <summary>
        /// Starts <see cref="SmppServer"/> with the specified cancellation token and asynchronously awaits its termination. 
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            // StartAsync finishes once the socket is listening; awaiting _listenTask afterwards
            // keeps RunAsync pending until the accept loop ends through cancellation or StopAsync.
            await StartAsync(cancellationToken).ConfigureAwait(false);
            await _listenTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Starts <see cref="SmppServer"/> with the specified cancellation token
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            // If the token is already cancelled, Task.Run returns a cancelled task without calling
            // StartInternal.
            return Task.Run(() => StartInternal(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Starts <see cref="SmppServer"/>
        /// </summary>
        private void StartInternal(CancellationToken cancellationToken)
        {
            // Set only after this call has claimed the started state, so a failing call rolls back
            // only state it owns.
            var startPending = false;
            try
            {
                // Atomically claims the start, e.g. _stopped 1 becomes 0 and 1 is returned, so the
                // call proceeds; a concurrent second call sees 0 and throws, and the generic catch
                // wraps that in SmppException without AbortStart, leaving the running server
                // untouched.
                var stopped = Interlocked.CompareExchange(ref _stopped, 0, 1);
                if (stopped == 0)
                {
                    throw new InvalidOperationException("SmppServer is already started.");
                }
                startPending = true;
                _serverSocket = new Socket(_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Created before the token check below, so a cancelled start still reaches
                // AbortStart with these objects and disposes them.
                _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // if port is occupied (in CLOSE_WAIT state for example) then have to repeat BIND in some time 
                for (int i = 0; ; i++)
                {
                    // The bind is retried once a second: a failure at i = 0 through 59 sleeps and
                    // loops, and a failure at i = 60 sleeps and rethrows, giving 61 attempts and
                    // about 61 seconds of blocking before the outer catch wraps the error.
                    try
                    {
                        _serverSocket.Bind(ActualEndpoint ?? _endPoint);
                        break;
                    }
                    catch (SocketException e)
                    {
                        Logger.Error(e, $"Start listener failed. Error code: {e.SocketErrorCode}");
                        System.Threading.Thread.Sleep(1000);
                        if (i < 60)
                            continue;
                        throw;
                    }
                }
                // Records the bound address, e.g. a requested port 0 becomes the port actually
                // assigned.
                ActualEndpoint = _serverSocket.LocalEndPoint;
                cancellationToken.ThrowIfCancellationRequested();
                // The backlog requested is the largest int value.
                _serverSocket.Listen(int.MaxValue);

                // The loop is not awaited here; its task is kept for StopAsync and RunAsync to
                // await.
                _listenTask = AcceptConnections(_cancel.Token);
                // Cleared before evServerStarted is raised, so an exception from a handler is
                // still wrapped and thrown but does not roll back a server that is already
                // listening.
                startPending = false;
                Logger.Info($"Server {ActualEndpoint} started.");
                RaiseServerStarted();
            }
            catch (SocketException e)
            {
                // Reached when binding keeps failing or when Listen or socket creation fails; any
                // claimed state is rolled back before the error is rethrown as SmppException.
                Logger.Error(e, $"Start listener failed. Error code: {e.SocketErrorCode}");
                if (startPending) AbortStart();
                throw new SmppException("Cannot start SmppServer", e);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Start listener failed. Application Error.");
                if (startPending) AbortStart();
                throw new SmppException("Cannot start SmppServer", e);
            }
        }

        /// <summary>
        /// Releases what a failed start created and sets _stopped back to 1 so a later start can
        /// try again.
        /// </summary>
        private void AbortStart()
        {
            _serverSocket?.Dispose();
            _serverSocket = null;
            _cancel?.Dispose();
            _cancel = null;
            Interlocked.Exchange(ref _stopped, 1);
        }

        /// <summary>
        /// Starts <see cref="SmppServer"/> with the specified cancellation token
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        [Obsolete("Use RunAsync method instead.")]
        public Task Start(CancellationToken cancellationToken)
        {
            // The returned task finishes when the server stops, not when it has started.
            return RunAsync(cancellationToken);
        }

        /// <summary>
        /// Stops <see cref="SmppServer"/>
        /// </summary>
        public async Task StopAsync()
        {
            // Claims the stop: only a running server (0) is switched to 1; a server that was never
            // started, or a second concurrent stop, returns at once without waiting for the first.
            var stopped = Interlocked.CompareExchange(ref _stopped, 1, 0);
            if (stopped == 1)
            {
                return;
            }
            Logger.Info($"Server {ActualEndpoint} stopping.");
            // The cancellation runs the StopInternal registration, which closes the listening
            // socket so the pending accept fails and the loop ends.
            _cancel.Cancel();
            // wait until AcceptConnections loop breaks
            var task = _listenTask;
            if (task != null)
            {
                // The loop must finish before the socket is disposed and nulled, because it still
                // uses _serverSocket.
                await task.ConfigureAwait(false);
            }
            if (_serverSocket != null)
            {
                _serverSocket.Dispose();
                _serverSocket = null;
            }
        }

        /// <summary>
        /// Stops <see cref="SmppServer"/>
        /// </summary>
        [Obsolete("Use StopAsync method instead.")]
        public void Stop()
        {
            // Blocks the calling thread until the accept loop has ended.
            StopAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // StopAsync leaves _cancel in place, so it is disposed here; disposing a stopped
            // server only does that.
            StopAsync().GetAwaiter().GetResult();
            _cancel?.Dispose();
            _cancel = null;
        }

        /// <summary>
        /// Accepts sockets one by one until cancellation; each accepted socket passes the firewall
        /// check and is handed to HandleConnectionAsync on the thread pool without waiting, so slow
        /// session setup never delays the next accept.
        /// </summary>
        private async Task AcceptConnections(CancellationToken cancellationToken)
        {
            try
            {
                // StopInternal runs when the token is cancelled; the registration is removed once
                // the loop exits.
                using (cancellationToken.Register(StopInternal))
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Wraps BeginAccept/EndAccept in a task; after StopInternal closes the
                            // socket this await throws, which ends the loop through one of the
                            // catch blocks.
                            var socket = await Task.Factory.FromAsync(_serverSocket.BeginAccept(null, null),
                                _serverSocket.EndAccept).ConfigureAwait(false);

                            Log.AcceptConnection(this, socket);
                            // A rejected peer is disconnected and closed on a pool thread that is
                            // not awaited, so the loop moves on to the next accept right away.
                            if (FirewallHandlerAsv != null && !FirewallHandlerAsv(socket.RemoteEndPoint))
                            {
                                Task.Run(() => { try { socket.Disconnect(false); } finally { socket.Close(); } });
                                continue;
                            }
                            
                            // handle connection on another thread
                            Task.Run(async () => await HandleConnectionAsync(socket, cancellationToken));
                        }
                        catch (ObjectDisposedException)
                        {
                            // The listening socket has been disposed, which happens only on stop,
                            // so the loop ends.
                            return;
                        }
                        catch (Exception e)
                        {
                            // Aborted, NotSocket and ConnectionReset errors are dropped quietly;
                            // the while condition then ends the loop if the server is stopping.
                            // Any other error is logged and accepting continues.
                            if (SocketExtension.TryGetSocketError(e, out var socketError))
                            {
                                switch (socketError)
                                {
                                    case SocketError.OperationAborted:
                                    case SocketError.NotSocket:
                                    case SocketError.ConnectionReset:
                                        continue;
                                }
                                Log.AcceptConnectionFailed(this, e, socketError);
                            }
                            else
                            {
                                Log.AcceptConnectionFailed(this, e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the loop is only logged, so the task completes normally
                // and StopAsync's await does not throw.
                Logger.Fatal(e, "Unexpected exception. SmppServer cannot accept connections.");
            }
        }


        /// <summary>
        /// Handle incoming client connections that were accepted in <see cref="AcceptConnections"/>
        /// </summary>
        /// <param name="socket">Incoming socket</param>
        /// <param name="cancellationToken">User cancellation token</param>
        private async Task HandleConnectionAsync(Socket socket, CancellationToken cancellationToken)
        {
            // Declared outside the try so the catch can clean up whichever of the two was created
            // before a failure.
            SmppConnection connection = null;
            SmppServerClient serverClient = null;
            
            try
            {
                // One name is shared by the connection, the session and the client, e.g. the
                // connection gets the same name plus ".Connection".
                string name = SmppServerClient.GetNextName();
                // The timer starts at SessionInitTimeout and covers only connection creation; it
                // is disposed with this block once CreateAsync finishes.
                using (var timeoutTokenSource = new CancellationTokenSource(ConnectionOptions.SessionInitTimeout))
                {
                    // cancel connection if it is not established during SessionInitTimeout
                    using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token))
                    {
                        CancellationToken token = tokenSource.Token;
                        // If the server stops or the timeout expires during CreateAsync, the
                        // socket is closed, which makes CreateAsync fail into the catch below.
                        using (token.Register(() =>
                        {
                            Log.SessionInitTimeout(this, socket);
                            socket.Close();
                        }))
                        {
                            connection = await SmppConnection.CreateAsync($"{name}.Connection", socket, ConnectionOptions).ConfigureAwait(false);
                        }
                    }
                }

                // The session and the client share one EncodingMapper instance built from the
                // default one.
                var encodingMapper = new EncodingMapper(EncodingMapper.Default);
                var session = new SmppSession(name, connection, encodingMapper);
                serverClient = new SmppServerClient(name, this, session, encodingMapper);
                // Handlers are attached before StartTransferring below, so the server passes on
                // events from the first PDU.
                AttachEventHandlers(serverClient);

                lock (_connectedClients)
                {
                    _connectedClients.Add(serverClient);
                }
                // Raised before the buffer sizes and proxy flag are copied below, so
                // evClientConnected handlers can set them on the client. An exception from a
                // handler leads to the catch, which removes and disposes the client.
                RaiseClientConnected(serverClient);

                connection.SendBufferSize = serverClient.SendBufferSize;
                connection.ReceiveBufferSize = serverClient.ReceiveBufferSize;
                connection.ProxyProtocolEnabled = serverClient.ProxyProtocolEnabled;

                session.StartTransferring();
                serverClient.Proxy = connection.Proxy;
                // The client starts its own session init timer of the same length once
                // transferring begins, in addition to the one used during connection creation.
                serverClient.StartSessionInitTimeout(ConnectionOptions.SessionInitTimeout);
                serverClient.StartInactivityTimeout(serverClient.InactivityTimeout);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception e)
            {
                // Uses the same socket errors as the accept loop for cancelled connections; only
                // other failures are logged.
                if (SocketExtension.TryGetSocketError(e, out var socketError))
                {
                    // cancelled connections are not logged
                    if (socketError != SocketError.OperationAborted
                        && socketError != SocketError.NotSocket
                        && socketError != SocketError.ConnectionReset)
                    {
                        Log.AcceptConnectionFailed(this, e, socketError);
                    }
                }
                else
                {
                    Log.AcceptConnectionFailed(this, e);
                }

                // Undoes the setup in reverse order: the client leaves the list and is disposed,
                // then the connection is closed.
                if (serverClient != null)
                {
                    lock (_connectedClients)
                    {
                        _connectedClients.Remove(serverClient);
                    }
                    serverClient.Dispose();
                }
                
                if (connection != null)
                {
                    await connection.CloseAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stops TCP listener
        /// </summary>
        private void StopInternal()
        {
            // Runs as the cancellation callback, on the thread that cancels, which is StopAsync or
            // whoever cancels the start token.
            try
            {
                // Closing the listening socket makes the pending accept in AcceptConnections fail,
                // which ends the loop.
                _serverSocket.Close();

                // release all connected clients
                if (_connectedClients != null)
                {
                    // Each client is removed under the lock but disposed outside it, so Dispose
                    // does not run while the list is locked.
                    SmppServerClient[] clients;
                    lock (_connectedClients)
                    {
                        clients = _connectedClients.ToArray();
                    }

                    foreach (var client in clients)
                    {
                        lock (_connectedClients)
                        {
                            _connectedClients.Remove(client);
                        }
                        // Only this handler is detached, so OnClientDisconnected does not run for
                        // clients released by the stop, while the other event handlers stay
                        // attached.
                        client.evDisconnected -= OnClientDisconnected;
                        client.Dispose();
                    }
                }

                Logger.Info($"Server {_endPoint} stopped.");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Server {_endPoint} failed on stop.");
            }
        }

        /// <summary>
        /// Used as the SSL validation callback, so any exception is logged and the client
        /// certificate is rejected by returning false.
        /// </summary>
        internal bool OnClientCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (evClientCertificateValidation != null)
                {
                    var validationArgs = new CertificateValidationEventArgs(certificate, chain, sslPolicyErrors);

					// With subscribers, the result is whatever Accepted holds after all handlers
					// have run.
					evClientCertificateValidation(sender, validationArgs);
					return validationArgs.Accepted;
				}

                // client certificate is optional
                sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNotAvailable;
                // Without subscribers a missing client certificate is allowed: errors of only
                // RemoteCertificateNotAvailable clear to None and return true, while a name
                // mismatch or chain error still returns false.
                return sslPolicyErrors == SslPolicyErrors.None;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to validate client certificate.");
            }
            return false;
        }

        #region SmppServerClient events
        /// <summary>
        /// Removes the client, detaches every handler, raises evClientDisconnected (where handler
        /// errors are only logged) and then disposes the client.
        /// </summary>
        private void OnClientDisconnected(object sender)
        {
            var client = (SmppServerClient)sender;
            lock (_connectedClients)
            {
                _connectedClients.Remove(client);
            }

            DetachEventHandlers(client);
            RaiseClientDisconnected(client);
            client.Dispose();            
        }

        /// <summary>
        /// Passes every client event on to the server's matching public event; DetachEventHandlers
        /// must list the same events.
        /// </summary>
        private void AttachEventHandlers(SmppServerClient client)
        {
            client.evDisconnected += OnClientDisconnected;
            client.evBind += OnClientBind;
            client.evOutBind += OnClientOutBind;
            client.evUnBind += OnClientUnBind;
            client.evSubmitSm += OnClientSubmitSm;
            client.evSubmitMulti += OnClientSubmitMulti;
            client.evDataSm += OnClientDataSm;
            client.evQuerySm += OnClientQuerySm;
            client.evCancelSm += OnClientCancelSm;
            client.evReplaceSm += OnClientReplaceSm;
            client.evEnquireLink += OnClientEnquireLink;
        }

        private void DetachEventHandlers(SmppServerClient client)
        {
            client.evDisconnected -= OnClientDisconnected;
            client.evBind -= OnClientBind;
            client.evOutBind -= OnClientOutBind;
            client.evUnBind -= OnClientUnBind;
            client.evSubmitSm -= OnClientSubmitSm;
            client.evSubmitMulti -= OnClientSubmitMulti;
            client.evDataSm -= OnClientDataSm;
            client.evQuerySm -= OnClientQuerySm;
            client.evCancelSm -= OnClientCancelSm;
            client.evReplaceSm -= OnClientReplaceSm;
            client.evEnquireLink -= OnClientEnquireLink;
        }

        /// <summary>
        /// The PDU argument only selects the overload by type; the result depends only on
        /// subscribers to the matching public event. OutBind has no overload.
        /// </summary>
        internal bool HasSubscription(SubmitSm pdu)
        {
            return evClientSubmitSm.HasExternalSubscriptions();
        }

        internal bool HasSubscription(SubmitMulti pdu)
        {
            return evClientSubmitMulti.HasExternalSubscriptions();
        }

        internal bool HasSubscription(DataSm pdu)
        {
            return evClientDataSm.HasExternalSubscriptions();
        }

        internal bool HasSubscription(QuerySm pdu)
        {
            return evClientQuerySm.HasExternalSubscriptions();
        }

        internal bool HasSubscription(CancelSm pdu)
        {
            return evClientCancelSm.HasExternalSubscriptions();
        }

        internal bool HasSubscription(ReplaceSm pdu)
        {
            return evClientReplaceSm.HasExternalSubscriptions();
        }

        internal bool HasSubscription(EnquireLink pdu)
        {
            return evClientEnquireLink.HasExternalSubscriptions();
        }

        internal bool HasSubscription(UnBind pdu)
        {
            return evClientUnBind.HasExternalSubscriptions();
        }

        internal bool HasSubscription(Bind pdu)
        {
            return evClientBind.HasExternalSubscriptions();
        }

        private void OnClientEnquireLink(object sender, EnquireLink data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientEnquireLink(client, data);
        }

        private void OnClientCancelSm(object sender, CancelSm data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientCancelSm(client, data);
        }

        private void OnClientReplaceSm(object sender, ReplaceSm data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientReplaceSm(client, data);
        }

        private void OnClientQuerySm(object sender, QuerySm data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientQuerySm(client, data);
        }

        private void OnClientDataSm(object sender, DataSm data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientDataSm(client, data);
        }

        private void OnClientSubmitMulti(object sender, SubmitMulti data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientSubmitMulti(client, data);
        }

        private void OnClientSubmitSm(object sender, SubmitSm data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientSubmitSm(client, data);
        }

        private void OnClientUnBind(object sender, UnBind data)
        {
            var client = (SmppServerClient)sender;
            RaiseClientUnBind(client, data);
        }

        private void OnClientBind(object sender, Bind data)
        {
            var client = (SmppServerClient)sender;
            // The bind response's system id is set to a fixed string before evClientBind handlers
            // run, so a handler can still change it.
            data.Response.ChangeSystemId("Solsanex.SMPP");
            RaiseClientBind(client, data);
        }

        private void OnClientOutBind(object sender, OutBind data)
        {
            var client = (SmppServerClient)sender;

            // A new SmppOutbindServerClient is built on the same session, name and encoding
            // mapper, and that object is passed to handlers; the original client stays in the
            // connected list.
            var oc = new SmppOutbindServerClient(client.Name, client.GetSession(), client.EncodingMapper);
            RaiseClientOutBind(oc, data);
        }
        #endregion

        #region Raise Events

        /// <summary>
        /// Each Raise method invokes its event only when it has subscribers, and apart from
        /// RaiseClientDisconnected, handler exceptions propagate to the client code that raised the
        /// PDU event.
        /// </summary>
        private void RaiseServerStarted()
        {
            evServerStarted?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseClientConnected(SmppServerClient client)
        {
            evClientConnected?.Invoke(this, client);
        }

        /// <summary>
        /// Handler errors are caught here so OnClientDisconnected still goes on to dispose the
        /// client.
        /// </summary>
        private void RaiseClientDisconnected(SmppServerClient client)
        {
            try
            {
                evClientDisconnected?.Invoke(this, client);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle evClientDisconnected event");
            }
        }

        private void RaiseClientBind(SmppServerClient client, Bind data)
        {
            evClientBind?.Invoke(this, client, data);
        }

        private void RaiseClientOutBind(SmppOutbindServerClient client, OutBind data)
        {
            evClientOutBind?.Invoke(this, client, data);
        }

        private void RaiseClientUnBind(SmppServerClient client, UnBind data)
        {
            evClientUnBind?.Invoke(this, client, data);
        }

        private void RaiseClientSubmitSm(SmppServerClient client, SubmitSm data)
        {
            evClientSubmitSm?.Invoke(this, client, data);
        }

        private void RaiseClientSubmitMulti(SmppServerClient client, SubmitMulti data)
        {
            evClientSubmitMulti?.Invoke(this, client, data);
        }

        private void RaiseClientDataSm(SmppServerClient client, DataSm data)
        {
            evClientDataSm?.Invoke(this, client, data);
        }

        private void RaiseClientQuerySm(SmppServerClient client, QuerySm data)
        {
            evClientQuerySm?.Invoke(this, client, data);
        }

        private void RaiseClientCancelSm(SmppServerClient client, CancelSm data)
        {
            evClientCancelSm?.Invoke(this, client, data);
        }

        private void RaiseClientReplaceSm(SmppServerClient client, ReplaceSm data)
        {
            evClientReplaceSm?.Invoke(this, client, data);
        }

        private void RaiseClientEnquireLink(SmppServerClient client, EnquireLink data)
        {
            evClientEnquireLink?.Invoke(this, client, data);
        }

		#endregion
	}
}
