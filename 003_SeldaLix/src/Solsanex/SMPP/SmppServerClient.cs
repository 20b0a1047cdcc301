using Solsanex.SMPP.Builders;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.PDU;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP
{
    /// <summary>
    /// Represents a client that connects to an <see cref="SmppServer"/> instance.
    /// </summary>
    public sealed class SmppServerClient : SmppClientBase
    {
        /// <summary>
        /// Shared by all instances. It is only touched through Interlocked in GetNextName, so
        /// concurrent connections get distinct ids.
        /// </summary>
        private static int s_clientId;
        private ProxyEndpoint _proxy;

        /// <summary>
        /// SMPP bind mode for connected client
        /// </summary>
        public ConnectionMode BindingMode { get; set; }

        /// <summary>
        /// SSL certificate for client's authentication.<br/>
        /// Could be verified by <see cref="SmppServer.ClientCertificateValidationCallback"/> delegate.
        /// </summary>
        public X509Certificate ClientCertificate { get; internal set; }

        /// <summary>
        /// Endpoint information for proxy protocol
        /// </summary>
        public ProxyEndpoint Proxy
        {
            get => _proxy;
            internal set
            {
                // A null proxy is stored but leaves RemoteEndPoint unchanged.
                _proxy = value;
                if (value != null)
                {
                    // With proxy protocol, the address reported by the proxy replaces the socket's
                    // peer, which is the proxy itself.
                    RemoteEndPoint = value.Source;
                }
            }
        }

        /// <summary>
        /// Specifies if the connection is made with proxy protocol (see <see href="https://www.haproxy.org/download/1.8/doc/proxy-protocol.txt"/>)
        /// </summary>
        public bool ProxyProtocolEnabled { get; set; }

        /// <summary>
        /// Timeout for closing connection in case of silence.
        /// </summary>
        public TimeSpan InactivityTimeout { get; set; }

        /// <summary>
        /// <see cref="SmppServer"/> instance.
        /// </summary>
        public SmppServer Server { get; }

        public object UserDataAsv;

        internal static string GetNextName()
        {
            // Before it can overflow, the shared counter is reset to 0 once it reaches
            // int.MaxValue, so the next name after the wrap is "SmppServerClient1" rather than a
            // negative number.
            Interlocked.CompareExchange(ref s_clientId, 0, int.MaxValue);
            var id = Interlocked.Increment(ref s_clientId);
            return $"{nameof(SmppServerClient)}{id}";
        }

        /// <summary>
        /// Each request handler below creates the default response before raising the event. This
        /// lets the On* methods and subscribers change its status or replace it. The handler
        /// returns whatever Response holds afterwards.
        /// </summary>
        internal SmppServerClient(string name, SmppServer server, SmppSession session, EncodingMapper mapper)
            : base(name ?? GetNextName(), mapper)
        {
            Server = server;
            // Default used until a caller sets InactivityTimeout.
            InactivityTimeout = TimeSpan.FromMinutes(2);

            session.RegisterRequestHandler(CommandSet.SubmitSm, (req) =>
            {
                var submitSm = (SubmitSm)req;
                submitSm.Response = new SubmitSmResp(submitSm);
                OnSubmitSm(submitSm);
                return submitSm.Response;
            });

            session.RegisterRequestHandler(CommandSet.SubmitMulti, (req) =>
            {
                var submitMulti = (SubmitMulti)req;
                submitMulti.Response = new SubmitMultiResp(submitMulti);
                OnSubmitMulti(submitMulti);
                return submitMulti.Response;
            });

            session.RegisterRequestHandler(CommandSet.QuerySm, (req) =>
            {
                var querySm = (QuerySm)req;
                querySm.Response = new QuerySmResp(querySm);
                OnQuerySm(querySm);
                return querySm.Response;
            });

            session.RegisterRequestHandler(CommandSet.CancelSm, (req) =>
            {
                var cancelSm = (CancelSm)req;
                cancelSm.Response = new CancelSmResp(cancelSm);
                OnCancelSm(cancelSm);
                return cancelSm.Response;
            });

            session.RegisterRequestHandler(CommandSet.ReplaceSm, (req) =>
            {
                var replaceSm = (ReplaceSm)req;
                replaceSm.Response = new ReplaceSmResp(replaceSm);
                OnReplaceSm(replaceSm);
                return replaceSm.Response;
            });

            session.RegisterRequestHandler(CommandSet.BindReceiver, (req) =>
            {
                var bind = (Bind)req;
                bind.Response = new BindResp(bind);
                OnBind(bind);
                return bind.Response;
            });

            session.RegisterRequestHandler(CommandSet.BindTransceiver, (req) =>
            {
                var bind = (Bind)req;
                bind.Response = new BindResp(bind);
                OnBind(bind);
                return bind.Response;
            });

            session.RegisterRequestHandler(CommandSet.BindTransmitter, (req) =>
            {
                var bind = (Bind)req;
                bind.Response = new BindResp(bind);
                OnBind(bind);
                return bind.Response;
            });

            // Outbind gets no response PDU. The handler returns null.
            session.RegisterRequestHandler(CommandSet.Outbind, (req) =>
            {
                // req may not be an OutBind, in which case null is passed on.
                OnOutBind(req as OutBind);
                return null;
            });

            // Read once at construction. Later renegotiation is not reflected here.
            ClientCertificate = session.Connection.GetClientCertificate();

            AddSession(session);

            // The client becomes Bound only when a successful bind_resp is actually sent, not when
            // the bind request arrives. Subscribers can still reject the bind in between.
            session.Events.OnSendPDU += OnSendPdu;
        }

        /// <summary>
        /// Event for handling incoming bind requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RBINDFAIL"/> will be sent.
        /// </summary>
        public event BindEventHandler evBind;
        /// <summary>
        /// Event for handling incoming outbind requests.
        /// </summary>
        public event OutBindEventHandler evOutBind;
        /// <summary>
        /// Event for handling incoming submit_sm requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RSUBMITFAIL"/> will be sent.
        /// </summary>
        public event SubmitSmEventHandler evSubmitSm;
        /// <summary>
        /// Event for handling incoming submit_multi requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RSUBMITFAIL"/> will be sent.
        /// </summary>
        public event SubmitMultiEventHandler evSubmitMulti;
        /// <summary>
        /// Event for handling incoming query_sm requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RQUERYFAIL"/> will be sent.
        /// </summary>
        public event QuerySmEventHandler evQuerySm;
        /// <summary>
        /// Event for handling incoming cancel_sm requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RCANCELFAIL"/> will be sent.
        /// </summary>
        public event CancelSmEventHandler evCancelSm;
        /// <summary>
        /// Event for handling incoming replace_sm requests.<br/>
        /// If there is no event handler, or all subscribers returns null, SMPP request <see cref="CommandStatus.ESME_RREPLACEFAIL"/> will be sent.
        /// </summary>
        public event ReplaceSmEventHandler evReplaceSm;

        /// <inheritdoc cref="DeliverAsync(DeliverSm)"/>
        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<DeliverSmResp> Deliver(DeliverSm pdu)
            => DeliverAsync(pdu);

        /// <summary>
        /// Delivers the message to the server (such as deliver_sm or data_sm).
        /// </summary>
        /// <param name="pdu">
        /// Message with message data inside. Could be <see cref="DataSm"/> or <see cref="DeliverSm"/>.
        /// </param>
        /// <returns>
        /// Returns <see cref="DeliverSmResp"/> object if request was processed by server.
        /// </returns>
        public Task<DeliverSmResp> DeliverAsync(DeliverSm pdu)
            => SendRequestAsync<DeliverSm, DeliverSmResp>(pdu);

        /// <inheritdoc cref="DeliverAsync(IBuilder{DeliverSm})"/>
        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<DeliverSmResp[]> Deliver(IBuilder<DeliverSm> builder)
            => DeliverAsync(builder);

        /// <summary>
        /// Delivers the message over SMPP.<br/>
        /// Combines the message data with PDU from builder.
        /// </summary>
        /// <param name="builder">
        /// Message builder. Could be <see cref="DataSmBuilder"/> or <see cref="DeliverSmBuilder"/>.
        /// </param>
        /// <returns>
        /// Returns collection of <see cref="DeliverSmResp"/> object if request was processed by server.
        /// </returns>
        public Task<DeliverSmResp[]> DeliverAsync(IBuilder<DeliverSm> builder)
        {
            // Checked before Create, so a null builder never reaches the session.
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            // The PDUs built for this client are sent concurrently through Task.WhenAll. The
            // results keep the order of the built PDUs, and a failure of any one makes the awaited
            // task throw.
            return DeliverAsync(builder.Create(this));
        }

        /// <inheritdoc cref="DeliverAsync(DeliverSm[])"/>
        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<DeliverSmResp[]> Deliver(params DeliverSm[] pduList)
            => DeliverAsync(pduList);

        /// <summary>
        /// Delivers the messages over SMPP.<br/>
        /// Could be used with <see cref="DataSmBuilder"/> and <see cref="DeliverSmBuilder"/>.
        /// </summary>
        /// <param name="pduList">
        /// Message with message data inside. Could be <see cref="DataSm"/> or <see cref="DeliverSm"/>.
        /// </param>
        /// <returns>
        /// Returns collection of <see cref="DeliverSmResp"/> object if request was processed by server.
        /// </returns>
        public async Task<DeliverSmResp[]> DeliverAsync(params DeliverSm[] pduList)
            => (await DeliverAsync((IEnumerable<DeliverSm>)pduList).ConfigureAwait(false)).ToArray();

        /// <inheritdoc cref="DeliverAsync(IEnumerable{DeliverSm})"/>
        [Obsolete("Use the same method with Async suffix. This method name will be used in version 3.0 for synchronous processing.")]
        public Task<IEnumerable<DeliverSmResp>> Deliver(IEnumerable<DeliverSm> pduList)
            => DeliverAsync(pduList);

        /// <summary>
        /// Delivers the messages over SMPP.<br/>
        /// Could be used to send multiple messages.
        /// </summary>
        /// <param name="pduList">
        /// Message with message data inside. Could be <see cref="DataSm"/> or <see cref="DeliverSm"/>.
        /// </param>
        /// <returns>
        /// Returns collection of <see cref="DeliverSmResp"/> object if request was processed by server.
        /// </returns>
        public async Task<IEnumerable<DeliverSmResp>> DeliverAsync(IEnumerable<DeliverSm> pduList)
            => await Task.WhenAll(pduList.Select(DeliverAsync)).ConfigureAwait(false);

        internal void OnBind(Bind data)
        {
            try
            {
                // These values are copied before any check, so even a rejected or failing bind
                // leaves them set on the client.
                SystemID = data.SystemId;
                SystemType = data.SystemType;
                EsmeAddress = data.EsmeAddress;
                InterfaceVersion = data.InterfaceVersion;

                switch (data.Header.Command)
                {
                    case CommandSet.BindReceiver:
                        BindingMode = ConnectionMode.Receiver;
                        break;

                    case CommandSet.BindTransmitter:
                        BindingMode = ConnectionMode.Transmitter;
                        break;

                    case CommandSet.BindTransceiver:
                        BindingMode = ConnectionMode.Transceiver;
                        break;

                    // A PDU that is not one of the three bind commands leaves the client with no
                    // binding mode.
                    default:
                        BindingMode = ConnectionMode.None;
                        break;
                }

                // The local copy keeps the null check and the invocation on the same delegate,
                // even if a subscriber detaches in between.
                var handler = evBind;
                // A request is rejected only when neither this client's event nor the server has a
                // subscription for it. When only the server subscribes, handler can be null, hence
                // the ?. call below.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RBINDFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle Bind");
                // The whole response is replaced rather than only its status, so anything a
                // subscriber put on it is dropped.
                data.Response = data.CreateResponse<BindResp>(CommandStatus.ESME_RSYSERR);
            }
        }

        private Task OnSendPdu(SmppSession session, SmppPDU pdu)
        {
            // Status is set before BoundEvent is signalled, so code waiting on the event sees
            // Bound when it wakes.
            if (pdu is BindResp response &&
                response.Header.Status == CommandStatus.ESME_ROK)
            {
                Status = ConnectionStatus.Bound;
                StartEnquireLink();
                BoundEvent.Set();
            }

            return Task.CompletedTask;
        }

        internal override void OnUnBind(UnBind data, bool hasSubscription = false)
        {
            // The server's subscription state is passed down, so a server-level handler counts as
            // a subscriber here.
            base.OnUnBind(data, Server.HasSubscription(data));
            BindingMode = ConnectionMode.None;
            // Resetting the event makes later waiters block until the next successful bind.
            BoundEvent.Reset();
        }

        internal void OnOutBind(OutBind data)
        {
            // With null data the SystemID is kept, but subscribers are still raised with null.
            if (data != null)
            {
                SystemID = data.SystemId;
            }

            try
            {
                // Status is set before subscribers run. If one throws, it stays Outbound but
                // enquire links are not started and BoundEvent is not signalled.
                Status = ConnectionStatus.Outbound;
                evOutBind?.Invoke(this, data);
                StartEnquireLink();
                BoundEvent.Set();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle OutBind");
            }
        }

        internal override void OnDataSm(DataSm data, bool hasParentSubscription = false)
        {
            // A server-level subscription for data_sm counts as a subscription of this client.
            base.OnDataSm(data, Server.HasSubscription(data));
        }

        internal void OnSubmitSm(SubmitSm data)
        {
            try
            {
                var handler = evSubmitSm;
                // Same rule as for bind. Without any subscriber, the response carries
                // ESME_RSUBMITFAIL and is returned unchanged.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RSUBMITFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle SubmitSm");
                // Only the status is overwritten, so fields a subscriber set on the response
                // remain.
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        internal void OnSubmitMulti(SubmitMulti data)
        {
            try
            {
                var handler = evSubmitMulti;
                // Rejected with ESME_RSUBMITFAIL when no subscriber exists at either level.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RSUBMITFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle SubmitMulti");
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        internal void OnQuerySm(QuerySm data)
        {
            try
            {
                var handler = evQuerySm;
                // Rejected with ESME_RQUERYFAIL when no subscriber exists at either level.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RQUERYFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle QuerySm");
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        internal void OnCancelSm(CancelSm data)
        {
            try
            {
                var handler = evCancelSm;
                // Rejected with ESME_RCANCELFAIL when no subscriber exists at either level.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RCANCELFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle CancelSm");
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        internal void OnReplaceSm(ReplaceSm data)
        {
            try
            {
                var handler = evReplaceSm;
                // Rejected with ESME_RREPLACEFAIL when no subscriber exists at either level.
                if (!handler.HasExternalSubscriptions() && !Server.HasSubscription(data))
                {
                    data.Response.Header.Status = CommandStatus.ESME_RREPLACEFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                    return;
                }

                handler?.Invoke(this, data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to handle ReplaceSm");
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }

        internal void StartSessionInitTimeout(TimeSpan initTimeout)
        {
            var session = GetSession();
            // Without a session no timer is started, so the connection is never closed for failing
            // to bind in time.
            if (session == null)
                return;

            // The timeout task is not awaited; the caller continues at once.
            session.RunOnTimeout(initTimeout, OnSessionInitTimeout).Forget();
        }

        /// <summary>
        /// Any status other than Bound closes the session when the timer fires, including Outbound.
        /// The timeout is logged either way.
        /// </summary>
        private async Task OnSessionInitTimeout(SmppSession session)
        {
            Log.SessionInitTimeout(session);
            if (Status == ConnectionStatus.Bound)
                return;

            try
            {
                await session.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed close is logged and swallowed, since nothing awaits this task.
                Logger.Error(ex, $"{session} Failed to close the connection.");
            }
        }
    }
}
