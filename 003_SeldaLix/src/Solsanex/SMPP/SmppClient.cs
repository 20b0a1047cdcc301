/*
 * Implements the client side of an SMPP session: it opens a connection, binds with a chosen mode,
 * sends submit, cancel, query and replace requests, and raises events for incoming deliver_sm and
 * alert_notification PDUs. ConnectAsync opens an SmppConnection and wraps it in a session whose
 * request handlers route incoming PDUs to OnDeliverSm and OnAlertNotification. BindAsync moves the
 * client to Bound and starts enquire-link traffic. When ConnectionRecovery is on, the connect
 * options and the last successful Bind are kept, and OnDisconnected starts a background loop that
 * reconnects and rebinds. _forceDisconnect and _connectionLock keep application disconnects,
 * disposal and connects from racing that loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Builders;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
    /// <summary>
    /// SMPP v3.4 Protocol
    /// </summary>
    public class SmppClient : SmppClientBase
    {
        /// <summary>
        /// Counter shared by every instance and used only by GetNextName to build default client
        /// names.
        /// </summary>
        private static int s_clientId;
        /// <summary>
        /// Set by DisconnectAsync and Dispose so that the resulting disconnect does not start
        /// recovery and a running recovery loop stops at its next check; ConnectAsync clears it.
        /// </summary>
        private bool _forceDisconnect;
        /// <summary>
        /// Last Bind that received ESME_ROK while ConnectionRecovery was on; recovery resends this
        /// same object and cannot start while it is null.
        /// </summary>
        private Bind _recoveryBind;
        /// <summary>
        /// 0 or 1, switched with Interlocked so that at most one recovery loop runs at a time.
        /// </summary>
        private int _recoverStarted;
        /// <summary>
        /// Options of the last successful connect made while ConnectionRecovery was on; the
        /// recovery loop reconnects with them.
        /// </summary>
        private SmppClientConnectionOptions _recoveryOptions;
        /// <summary>
        /// Single-slot lock that serializes ConnectAsync(options) with DisconnectAsync.
        /// </summary>
        private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);

        public SslProtocols EnabledSslProtocols { get; set; }

        public X509CertificateCollection ClientCertificates { get; }

        public bool ConnectionRecovery { get; set; }

        public TimeSpan ConnectionRecoveryDelay { get; set; }

        public TimeSpan ConnectionTimeout { get; set; }

        public event AlertNotificationEventHandler evAlertNotification;
        public event DeliverSmEventHandler evDeliverSm;
        public event EventHandler<CertificateValidationEventArgs> evServerCertificateValidation;
        public event BindRespEventHandler evRecoverySucceeded;

        private static string GetNextName()
        {
            // When the counter has reached int.MaxValue it is reset to 0 first, so the increment
            // below never overflows; the first client built with the default constructor is named
            // "SmppClient1".
            Interlocked.CompareExchange(ref s_clientId, 0, int.MaxValue);
            int clientId = Interlocked.Increment(ref s_clientId);
            return string.Format("{0}{1}", "SmppClient", clientId);
        }

        public SmppClient() : this(GetNextName())
        {
        }

        /// <summary>
        /// Defaults: recovery waits 2 minutes between attempts, and connects time out after 20
        /// seconds.
        /// </summary>
        public SmppClient(string name) : base(name, new EncodingMapper(EncodingMapper.Default))
        {
            ConnectionRecoveryDelay = TimeSpan.FromMinutes(2);
            ClientCertificates = new X509CertificateCollection();
            ConnectionTimeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// Besides the base registration, attaches handlers for incoming deliver_sm and
        /// alert_notification requests to each new session.
        /// </summary>
        internal override void AddSession(SmppSession session)
        {
            base.AddSession(session);
            session.RegisterRequestHandler(CommandSet.DeliverSm, new Func<SmppRequest, SmppResponse>(request =>
            {
                DeliverSm deliverSm = (DeliverSm)request;
                // The response is created before the event is raised so that subscribers and
                // OnDeliverSm can change its status before the session returns it.
                deliverSm.Response = new DeliverSmResp(deliverSm);
                OnDeliverSm(deliverSm);
                return deliverSm.Response;
            }));
            session.RegisterRequestHandler(CommandSet.AlertNotification, new Func<SmppRequest, SmppResponse>(request =>
            {
                AlertNotification alertNotification = request as AlertNotification;
                OnAlertNotification(alertNotification);
                // No response object is returned for alert_notification.
                return null;
            }));
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<bool> Connect(EndPoint endPoint)
        {
            return ConnectAsync(endPoint);
        }

        public Task<bool> ConnectAsync(EndPoint remoteEndPoint)
        {
            return ConnectAsync(remoteEndPoint, (EndPoint)null);
        }

        /// <summary>
        /// Copies the client's properties into a fresh options object, so later changes to the
        /// properties do not affect a connect already in progress.
        /// </summary>
        public Task<bool> ConnectAsync(EndPoint remoteEndPoint, EndPoint localEndPoint)
        {
            CheckDisposed();
            SmppClientConnectionOptions options = new SmppClientConnectionOptions
            {
                RemoteEndPoint = remoteEndPoint,
                LocalEndPoint = localEndPoint
            };
            // TLS is configured only when some protocol is enabled; certificate checks then go
            // through OnServerCertificateValidation.
            if (EnabledSslProtocols != SslProtocols.None)
            {
                options.Ssl = new SslConnectionOptions
                {
                    EnabledSslProtocols = EnabledSslProtocols,
                    ValidateCertificate = new RemoteCertificateValidationCallback(OnServerCertificateValidation)
                };
            }
            if (ClientCertificates != null)
            {
                foreach (X509Certificate certificate in ClientCertificates)
                {
                    options.ClientCertificates.Add(certificate);
                }
            }
            // Buffer sizes are copied only when set and positive; a value of 0 or -1 leaves the
            // option at its own default.
            if (SendBufferSize.HasValue)
            {
                if (SendBufferSize.Value > 0)
                {
                    options.SendBufferSize = SendBufferSize.Value;
                }
            }
            if (ReceiveBufferSize.HasValue)
            {
                if (ReceiveBufferSize.Value > 0)
                {
                    options.ReceiveBufferSize = ReceiveBufferSize.Value;
                }
            }
            options.ConnectionTimeout = ConnectionTimeout;
            return ConnectAsync(options);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<bool> Connect(string host, int port)
        {
            return ConnectAsync(host, port);
        }

        public Task<bool> ConnectAsync(string host, int port)
        {
            // The DnsEndPoint is limited to AddressFamily.InterNetwork, so the host name resolves
            // to IPv4 addresses only.
            return ConnectAsync((EndPoint)new DnsEndPoint(host, port, AddressFamily.InterNetwork));
        }

        /// <summary>
        /// Returns true when a session is started or the client is already connected to the same
        /// endpoint, and false when opening fails; connection errors are logged rather than thrown.
        /// The only exceptions are a null options argument and a request to reach a different
        /// endpoint while connected.
        /// </summary>
        public async Task<bool> ConnectAsync(SmppClientConnectionOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // Cleared before taking the lock so that a connect made after an application
            // disconnect may again trigger recovery.
            _forceDisconnect = false;
            await _connectionLock.WaitAsync().ConfigureAwait(false);
            // These early exits lie outside the try/finally below, so each of them has to release
            // the lock itself before returning or throwing.
            if (Status != ConnectionStatus.Closed)
            {
                // Reconnecting to the endpoint already in use is treated as success, with no new
                // connection.
                if (options.RemoteEndPoint.Equals(RemoteEndPoint))
                {
                    Logger.Info(string.Format("Client is already connected to {0}", RemoteEndPoint));
                    _connectionLock.Release();
                    return true;
                }
                if (RemoteEndPoint != null)
                {
                    string message = string.Format("Cannot connect to another endpoint {0}. Already connected to {1}", options.RemoteEndPoint, RemoteEndPoint);
                    Logger.Error(message);
                    _connectionLock.Release();
                    throw new SmppConnectionException(message);
                }
            }
            SmppConnection connection = null;
            try
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.Debug(string.Format("Connecting to {0}", options.RemoteEndPoint));
                }
                connection = await SmppConnection.OpenAsync(Name + "." + SmppConnection.GetNextConnectionName(), options).ConfigureAwait(false);
                if (ConnectionRecovery)
                {
                    // Options are kept only when ConnectionRecovery is on at connect time; turning
                    // recovery on later does not capture them.
                    _recoveryOptions = options;
                }
                SmppSession session = new SmppSession(Name, connection, EncodingMapper);
                AddSession(session);
                // Ownership has moved to the session, so the local is cleared to stop the finally
                // block from disposing a connection now in use.
                connection = null;
                session.StartTransferring();
                return true;
            }
            catch (Exception ex)
            {
                SocketError socketError;
                // Socket-level failures are logged with their SocketError code, plus the local
                // endpoint when one is known; any other exception is logged as unexpected.
                if (SocketExtension.TryGetSocketError(ex, out socketError))
                {
                    if (LocalEndPoint != null)
                    {
                        Logger.Error(ex, string.Format("{0} => {1} Connection failed. Error Code: {2}.", LocalEndPoint, RemoteEndPoint, socketError));
                    }
                    else
                    {
                        Logger.Error(ex, string.Format("{0} Connection failed. Error Code: {1}.", RemoteEndPoint, socketError));
                    }
                }
                else
                {
                    Logger.Error(ex, "Connection failed. Unexpected error.");
                }
            }
            finally
            {
                // Disposes the connection only if it was opened but never handed to a session, for
                // example when the session constructor throws.
                connection?.Dispose();
                _connectionLock.Release();
            }
            return false;
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<BindResp> Bind(string systemId, string password, ConnectionMode mode = ConnectionMode.Transceiver)
        {
            return BindAsync(systemId, password, mode);
        }

        /// <summary>
        /// Maps the mode to the matching bind command; None and any undefined value throw
        /// NotSupportedException. SystemType, EsmeAddress and InterfaceVersion come from the
        /// client's own properties.
        /// </summary>
        public Task<BindResp> BindAsync(string systemId, string password, ConnectionMode mode = ConnectionMode.Transceiver)
        {
            CommandSet command;
            switch (mode)
            {
                case ConnectionMode.Receiver:
                    command = CommandSet.BindReceiver;
                    break;
                case ConnectionMode.Transmitter:
                    command = CommandSet.BindTransmitter;
                    break;
                case ConnectionMode.Transceiver:
                    command = CommandSet.BindTransceiver;
                    break;
                case ConnectionMode.None:
                    throw new NotSupportedException();
                default:
                    throw new NotSupportedException();
            }
            Bind bind = new Bind(new SmppHeader(command))
            {
                SystemId = systemId,
                Password = password,
                SystemType = SystemType,
                EsmeAddress = EsmeAddress,
                InterfaceVersion = InterfaceVersion
            };
            return BindAsync(bind);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<BindResp> Bind(Bind pdu)
        {
            return BindAsync(pdu);
        }

        /// <summary>
        /// A second bind while Bound throws; the caller must unbind first. Only an ESME_ROK
        /// response changes client state, and any other status is returned unchanged for the caller
        /// to inspect.
        /// </summary>
        public async Task<BindResp> BindAsync(Bind pdu)
        {
            if (Status == ConnectionStatus.Bound)
            {
                string message = string.Format("Bind failed. SmppClient is already bound to {0}. You should call UnBind method and then Bind method.", RemoteEndPoint);
                Logger.Error(message);
                throw new SmppException(message);
            }
            BindResp response = await this.SendRequestAsync<Bind, BindResp>(pdu).ConfigureAwait(false);
            if (response.Header.Status == CommandStatus.ESME_ROK)
            {
                // After success the client records the bound identity, keeps the PDU for recovery
                // when enabled, starts enquire-link keep-alives and signals BoundEvent to anyone
                // waiting for the bind.
                Status = ConnectionStatus.Bound;
                SystemID = pdu.SystemId;
                SystemType = pdu.SystemType;
                if (ConnectionRecovery)
                {
                    _recoveryBind = pdu;
                }
                StartEnquireLink();
                BoundEvent.Set();
            }
            return response;
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitSmResp[]> Submit(IBuilder<SubmitSm> builder)
        {
            return SubmitAsync(builder);
        }

        public Task<SubmitSmResp[]> SubmitAsync(IBuilder<SubmitSm> builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }
            // Sends every PDU the builder creates for this client and returns their responses as
            // an array.
            return SubmitAsync(builder.Create((SmppClientBase)this));
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitSmResp[]> Submit(params SubmitSm[] pduList)
        {
            return SubmitAsync(pduList);
        }

        public async Task<SubmitSmResp[]> SubmitAsync(params SubmitSm[] pduList)
        {
            return (await SubmitAsync((IEnumerable<SubmitSm>)pduList).ConfigureAwait(false)).ToArray();
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<IEnumerable<SubmitSmResp>> Submit(IEnumerable<SubmitSm> pduList)
        {
            return SubmitAsync(pduList);
        }

        public async Task<IEnumerable<SubmitSmResp>> SubmitAsync(IEnumerable<SubmitSm> pduList)
        {
            // All PDUs are sent at once and awaited together; responses keep the order of the
            // input, and if any send fails the awaited WhenAll throws.
            return await Task.WhenAll(pduList.Select<SubmitSm, Task<SubmitSmResp>>(SubmitAsync)).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitSmResp> Submit(SubmitSm submitSm)
        {
            return SubmitAsync(submitSm);
        }

        public Task<SubmitSmResp> SubmitAsync(SubmitSm submitSm)
        {
            return this.SendRequestAsync<SubmitSm, SubmitSmResp>(submitSm);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitMultiResp[]> Submit(IBuilder<SubmitMulti> builder)
        {
            return SubmitAsync(builder);
        }

        public Task<SubmitMultiResp[]> SubmitAsync(IBuilder<SubmitMulti> builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }
            return SubmitAsync(builder.Create((SmppClientBase)this));
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitMultiResp[]> Submit(params SubmitMulti[] pduList)
        {
            return SubmitAsync(pduList);
        }

        public async Task<SubmitMultiResp[]> SubmitAsync(params SubmitMulti[] pduList)
        {
            return (await SubmitAsync((IEnumerable<SubmitMulti>)pduList).ConfigureAwait(false)).ToArray();
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<IEnumerable<SubmitMultiResp>> Submit(IEnumerable<SubmitMulti> pduList)
        {
            return SubmitAsync(pduList);
        }

        public async Task<IEnumerable<SubmitMultiResp>> SubmitAsync(IEnumerable<SubmitMulti> pduList)
        {
            // Same concurrent pattern as the SubmitSm overload: every request is started before
            // any response is awaited.
            return await Task.WhenAll(pduList.Select<SubmitMulti, Task<SubmitMultiResp>>(SubmitAsync)).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<SubmitMultiResp> Submit(SubmitMulti pdu)
        {
            return SubmitAsync(pdu);
        }

        public async Task<SubmitMultiResp> SubmitAsync(SubmitMulti pdu)
        {
            return await this.SendRequestAsync<SubmitMulti, SubmitMultiResp>(pdu).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<CancelSmResp> Cancel(string messageId, string serviceType = null)
        {
            return CancelAsync(messageId, serviceType);
        }

        /// <summary>
        /// Builds a cancel_sm that identifies the message by id and optional service type; the
        /// other fields keep the defaults set by CancelSm.
        /// </summary>
        public async Task<CancelSmResp> CancelAsync(string messageId, string serviceType = null)
        {
            CancelSm cancelSm = new CancelSm
            {
                MessageId = messageId,
                ServiceType = serviceType
            };
            return await this.SendRequestAsync<CancelSm, CancelSmResp>(cancelSm).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<CancelSmResp> Cancel(SmeAddress sourceAddress)
        {
            return CancelAsync(sourceAddress);
        }

        /// <summary>
        /// Builds a cancel_sm that identifies messages by source address alone.
        /// </summary>
        public async Task<CancelSmResp> CancelAsync(SmeAddress sourceAddress)
        {
            CancelSm cancelSm = new CancelSm
            {
                SourceAddress = sourceAddress
            };
            return await this.SendRequestAsync<CancelSm, CancelSmResp>(cancelSm).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<CancelSmResp> Cancel(CancelSm cancelSm)
        {
            return CancelAsync(cancelSm);
        }

        public async Task<CancelSmResp> CancelAsync(CancelSm cancelSm)
        {
            return await this.SendRequestAsync<CancelSm, CancelSmResp>(cancelSm).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<QuerySmResp> Query(string messageId, SmeAddress sourceAddress = null)
        {
            return QueryAsync(messageId, sourceAddress);
        }

        /// <summary>
        /// Builds a query_sm from the message id and, when given, the source address.
        /// </summary>
        public async Task<QuerySmResp> QueryAsync(string messageId, SmeAddress sourceAddress = null)
        {
            QuerySm querySm = new QuerySm
            {
                MessageId = messageId,
                SourceAddress = sourceAddress
            };
            return await this.SendRequestAsync<QuerySm, QuerySmResp>(querySm).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<QuerySmResp> Query(QuerySm pdu)
        {
            return QueryAsync(pdu);
        }

        public async Task<QuerySmResp> QueryAsync(QuerySm pdu)
        {
            return await this.SendRequestAsync<QuerySm, QuerySmResp>(pdu).ConfigureAwait(false);
        }

        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<ReplaceSmResp> Replace(ReplaceSm pdu)
        {
            return ReplaceAsync(pdu);
        }

        public async Task<ReplaceSmResp> ReplaceAsync(ReplaceSm pdu)
        {
            return await this.SendRequestAsync<ReplaceSm, ReplaceSmResp>(pdu).ConfigureAwait(false);
        }

        /// <summary>
        /// With a subscriber, the decision is the Accepted value the subscriber leaves on the event
        /// args; without one, the certificate passes only when there are no SSL policy errors. An
        /// exception from the subscriber is logged and the certificate is rejected.
        /// </summary>
        internal bool OnServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                EventHandler<CertificateValidationEventArgs> handler = evServerCertificateValidation;
                if (handler != null)
                {
                    CertificateValidationEventArgs args = new CertificateValidationEventArgs(certificate, chain, sslPolicyErrors);
                    handler(sender, args);
                    return args.Accepted;
                }
                return sslPolicyErrors == SslPolicyErrors.None;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to validate server certificate.");
            }
            return false;
        }

        private void OnAlertNotification(AlertNotification data)
        {
            try
            {
                AlertNotificationEventHandler handler = evAlertNotification;
                // With no external subscription the PDU is only logged as a warning and no handler
                // is invoked.
                if (!DelegateExtensions.HasExternalSubscriptions(handler))
                {
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                }
                else if (handler != null)
                {
                    handler(this, data);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle AlertNotification");
            }
        }

        /// <summary>
        /// Runs inside the session's deliver_sm handler and may change the prepared response's
        /// status before it goes back to the peer.
        /// </summary>
        internal void OnDeliverSm(DeliverSm data)
        {
            try
            {
                DeliverSmEventHandler handler = evDeliverSm;
                if (!DelegateExtensions.HasExternalSubscriptions(handler))
                {
                    // With no external subscriber the peer receives ESME_RINVCMDID instead of
                    // success.
                    data.Response.Header.Status = CommandStatus.ESME_RINVCMDID;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                }
                else if (handler != null)
                {
                    handler(this, data);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle DeliverSm");
                // If a subscriber throws, the exception is logged and the peer receives
                // ESME_RSYSERR instead of the status the handler may have set.
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        [Obsolete("Use the DisconnectAsync method. This method name will be removed in version 3.0.")]
        public override Task Disconnect()
        {
            return DisconnectAsync();
        }

        public override async Task DisconnectAsync()
        {
            CheckDisposed();
            // Set before waiting on the lock, so the disconnect callback this call causes will not
            // start recovery, and a recovery loop already running stops at its next check.
            _forceDisconnect = true;
            await _connectionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Logger.Debug("Disconnect is initiated by application.");
                await base.DisconnectAsync().ConfigureAwait(false);
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        /// <summary>
        /// Runs after the base handling of any disconnect. Recovery starts only when it is enabled,
        /// the disconnect was not requested by the application or disposal, and an earlier bind
        /// succeeded.
        /// </summary>
        internal override void OnDisconnected()
        {
            base.OnDisconnected();
            if (ConnectionRecovery && !_forceDisconnect)
            {
                if (_recoveryBind == null)
                {
                    Logger.Warn("Cannot recover connection. The successful Bind is required. Please bind the client manually and make sure that ESME_ROK status is received.");
                    return;
                }
                // The compare-exchange from 0 to 1 lets only the first caller start the loop; the
                // loop puts the flag back to 0 when it ends.
                if (Interlocked.CompareExchange(ref _recoverStarted, 1, 0) == 0)
                {
                    // LongRunning because the loop may wait through many ConnectionRecoveryDelay
                    // periods before the client binds again.
                    Task.Factory.StartNew(() => RecoverConnectionAsync(_recoveryOptions, _recoveryBind), TaskCreationOptions.LongRunning);
                }
            }
        }

        /// <summary>
        /// Repeats connect and bind until a bind returns ESME_ROK, the client becomes Bound some
        /// other way, or a forced disconnect is requested. With the default delay each failed
        /// attempt is followed by 120 seconds of waiting.
        /// </summary>
        private async Task RecoverConnectionAsync(SmppClientConnectionOptions options, Bind bind)
        {
            Logger.Debug("Starting connection recovery.");
            try
            {
                while (!_forceDisconnect && Status != ConnectionStatus.Bound)
                {
                    try
                    {
                        if (await ConnectAsync(options).ConfigureAwait(false))
                        {
                            // The stored Bind still carries the sequence number from its earlier
                            // send; it is reset to 0 before the same object is sent again.
                            bind.Header.Sequence = 0u;
                            BindResp bindResp = await BindAsync(bind).ConfigureAwait(false);
                            if (bindResp.Header.Status == CommandStatus.ESME_ROK)
                            {
                                OnRecoverySucceeded(bindResp);
                                return;
                            }
                            Logger.Warn("Bind failed. Status {0}. Repeat in {1} seconds.", bindResp.Header.Status, ConnectionRecoveryDelay.TotalSeconds);
                            // Calls the base disconnect directly rather than the override, so
                            // _forceDisconnect stays false and the loop continues; the override
                            // would also block on the connection lock.
                            await base.DisconnectAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            Logger.Warn("Connection failed. Repeat in {0} seconds.", ConnectionRecoveryDelay.TotalSeconds);
                        }
                        await Task.Delay(ConnectionRecoveryDelay).ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the loop tries again at once, without
                        // the delay.
                        Logger.Error(ex, "Failed to recover the connection.");
                    }
                }
            }
            finally
            {
                // Runs on every exit path, so a later unexpected disconnect can start a new
                // recovery.
                Interlocked.Exchange(ref _recoverStarted, 0);
            }
        }

        private void OnRecoverySucceeded(BindResp data)
        {
            try
            {
                Logger.Debug("Recovery succeeded. Status {0}", Status);
                // Exceptions from the subscriber are logged so they cannot end the recovery task
                // as failures.
                evRecoverySucceeded?.Invoke(this, data);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process event evRecoverySucceeded");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Set before base disposal so the disconnect caused by disposing does not start
            // recovery.
            _forceDisconnect = true;
            base.Dispose(disposing);
        }
    }
}
