/*
 * Plays the SMSC side of an outbind. It opens a connection to an ESME, sends an OutBind PDU
 * inviting it to bind, then answers the ESME's bind_receiver on that same session and delivers
 * messages to it through DeliverAsync. ConnectAsync must succeed before OutbindAsync, which needs
 * the session it creates. AddSession routes the incoming bind_receiver to OnBind, where evBind
 * subscribers accept or reject it, and the client becomes Bound only when a successful BindResp is
 * actually sent.
 */
using Solsanex.SMPP.Builders;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.PDU;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP
{
    /// <summary>
    /// Represents a client protocol entity that is able to send an <see cref="OutBind"/> PDU 
    /// to an <see cref="SmppServer"/> in a peer-to-peer (P2P) architecture.
    /// </summary>
    public class SmppOutbindClient : SmppClientBase
    {
        /// <summary>
        /// Shared counter for default names, updated atomically across all instances.
        /// </summary>
        private static int s_clientId = 0;

        public event BindEventHandler evBind;

        public SmppOutbindClient()
            : this(GetNextName())
        {
        }

        public SmppOutbindClient(string name)
           : base(name, new EncodingMapper(EncodingMapper.Default))
        {
        }

        internal static string GetNextName()
        {
            // Resets the counter to 0 once it reaches int.MaxValue, so the next increment yields 1
            // instead of overflowing to a negative id.
            Interlocked.CompareExchange(ref s_clientId, 0, int.MaxValue);
            int id = Interlocked.Increment(ref s_clientId);
            return $"{nameof(SmppOutbindClient)}{id}";
        }

        /// <summary>
        /// Connects to the specified ESME.
        /// </summary>
        /// <param name="options"></param>
        /// <returns>True if the connection was successful. False otherwise.</returns>
        /// <exception cref="SmppConnectionException">Client is already bound to another host.</exception>
        public async Task<bool> ConnectAsync(SmppClientConnectionOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            CheckDisposed();

            // Reconnecting to the same endpoint reports success without doing anything, and a
            // different endpoint is refused. If RemoteEndPoint is null while not disconnected,
            // neither branch applies and a new connection is opened.
            if (Status != ConnectionStatus.Disconnected)
            {
                if (options.RemoteEndPoint.Equals(RemoteEndPoint))
                {
                    Logger.Info($"Client is already connected to {RemoteEndPoint}");
                    return true;
                }
                else if (RemoteEndPoint != null)
                {
                    string message = $"Cannot connect to another endpoint {options.RemoteEndPoint}. Already connected to {RemoteEndPoint}";
                    Logger.Error(message);
                    throw new SmppConnectionException(message);
                }
            }

            SmppConnection connection = null;
            try
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.Debug($"Connecting to {options.RemoteEndPoint}");
                }
                connection = await SmppConnection.OpenAsync(Name + "." + SmppConnection.GetNextConnectionName(), options).ConfigureAwait(false);
                SmppSession session = new SmppSession(Name, connection, this.EncodingMapper);
                AddSession(session);
                // Clearing the local hands ownership to the session, so the finally block disposes
                // the connection only when setup failed before this point.
                connection = null;
                session.StartTransferring();
                return true;
            }
            catch (SocketException sx)
            {
                // Connection failures are logged at Info level and reported as false, not thrown.
                if (LocalEndPoint != null)
                {
                    Logger.Info(sx, $"{this.LocalEndPoint} => {RemoteEndPoint} Connection failed. Error Code: {(int)sx.SocketErrorCode}.");
                }
                else
                {
                    Logger.Info(sx, $"Connection failed. Error Code: {(int)sx.SocketErrorCode}.");
                }
            }
            catch (Exception x)
            {
                Logger.Info(x, "Connection failed. Unexpected error.");
            }
            finally
            {
                connection?.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Sends an <see cref="OutBind"/> PDU to the ESME to notify it of the signalling IP address, port and system ID 
        /// for a given SMSC to which the ESME should open a session.
        /// </summary>
        /// <param name="pdu">The values for the <see cref="OutBind"/> PDU.</param>
        /// <returns>An awaitable task.</returns>
        public Task OutbindAsync(OutBind pdu)
        {
            CheckDisposed();
            SmppSession session = GetSession();
            if (session == null)
            {
                throw new SmppException("SMPP session is not established.");
            }
            // Sent without waiting for a reply, as outbind has no response PDU in SMPP.
            return session.SendRequestInternal(pdu, CancellationToken.None);
        }

        public Task<DeliverSmResp> DeliverAsync(DeliverSm pdu)
        {
            return SendRequestAsync<DeliverSm, DeliverSmResp>(pdu);
        }
        public Task<DeliverSmResp[]> DeliverAsync(IBuilder<DeliverSm> builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }
            return DeliverAsync(builder.Create(this));
        }

        public async Task<DeliverSmResp[]> DeliverAsync(params DeliverSm[] pduList)
        {
            return (await DeliverAsync((System.Collections.Generic.IEnumerable<DeliverSm>)pduList).ConfigureAwait(false)).ToArray();
        }
        public async Task<System.Collections.Generic.IEnumerable<DeliverSmResp>> DeliverAsync(System.Collections.Generic.IEnumerable<DeliverSm> pduList)
        {
            // All PDUs are sent concurrently, and WhenAll returns the responses in the same order
            // as pduList.
            return await Task.WhenAll(pduList.Select(new Func<DeliverSm, Task<DeliverSmResp>>(DeliverAsync))).ConfigureAwait(false);
        }

        internal override void AddSession(SmppSession session)
        {
            base.AddSession(session);
            // The response is created before OnBind so handlers can set its status, and it is read
            // back afterwards because OnBind may replace it on error.
            session.RegisterRequestHandler(CommandSet.BindReceiver, req =>
            {
                var bindReq = (Bind)req;
                bindReq.Response = new BindResp(bindReq);
                OnBind(bindReq);
                return bindReq.Response;
            });
            session.Events.OnSendPDU += OnSendPdu;
        }

        private Task OnSendPdu(SmppSession session, SmppPDU pdu)
        {
            // Bound is set when the successful BindResp goes out, not when the bind arrives, so a
            // rejected bind leaves the status unchanged.
            if ((pdu is BindResp response) && response.Header.Status == CommandStatus.ESME_ROK)
            {
                Status = ConnectionStatus.Bound;
                StartEnquireLink();
            }
            return Task.CompletedTask;
        }

        internal void OnBind(Bind data)
        {
            try
            {
                // The bind's identity fields are recorded before handlers run, whether or not the
                // bind is then accepted.
                this.SystemID = data.SystemId;
                this.SystemType = data.SystemType;
                this.EsmeAddress = data.EsmeAddress;
                this.InterfaceVersion = data.InterfaceVersion;

                if (this.evBind is BindEventHandler evBindLocal && evBindLocal.HasExternalSubscriptions() == true)
                {
                    evBindLocal(this, data);
                }
                else
                {
                    // With no outside subscriber, the bind is refused with ESME_RBINDFAIL.
                    data.Response.Header.Status = CommandStatus.ESME_RBINDFAIL;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                }
            }
            catch (Exception x)
            {
                Logger.Error(x, "Failed to handle Bind");
                // A new response replaces any one handlers may have changed, so a throwing handler
                // always yields ESME_RSYSERR.
                data.Response = data.CreateResponse<BindResp>(CommandStatus.ESME_RSYSERR);
            }
        }
    }
}
