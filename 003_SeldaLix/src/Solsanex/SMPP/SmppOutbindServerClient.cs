/*
 * Wraps an existing session that the library supplies, letting the local side bind to it as a
 * receiver and take in the DeliverSm PDUs that follow. The constructor registers the deliver_sm
 * handler at once; each PDU goes through OnDeliverSm to evDeliverSm subscribers, and whatever
 * status they leave on the response is sent back. BindAsync accepts only bind_receiver and, on
 * success, marks the client bound and signals BoundEvent.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.PDU;
using System.Threading.Tasks;

namespace Solsanex.SMPP
{
    /// <summary>
    /// Provides a server client used to process received PDUs and create counter PDUs (for example during the ESME to SMSC binding procedure [Outbind]).
    /// </summary>
    public sealed class SmppOutbindServerClient : SmppClientBase
    {
        public event DeliverSmEventHandler evDeliverSm;

        internal SmppOutbindServerClient(string name, SmppSession session, EncodingMapper encodingMapper)
            : base(name, encodingMapper)
        {
            this.AddSession(session);

            session.RegisterRequestHandler(CommandSet.DeliverSm, req =>
            {
                DeliverSm deliverReq = (DeliverSm)req;
                deliverReq.Response = new DeliverSmResp(deliverReq);
                OnDeliverSm(deliverReq);

                return deliverReq.Response;
            });
        }

        public Task<BindResp> BindAsync(string systemId, string password)
        {
            // Apart from the credentials, the identity fields come from values already stored on
            // this client.
            var pdu = new Bind(new SmppHeader(CommandSet.BindReceiver))
            {
                SystemId = systemId,
                Password = password,
                SystemType = this.SystemType,
                EsmeAddress = this.EsmeAddress,
                InterfaceVersion = this.InterfaceVersion,
            };

            return BindAsync(pdu);
        }

        public async Task<BindResp> BindAsync(Bind pdu)
        {
            // A second bind while bound is refused, and the message tells the caller to unbind
            // first.
            if (this.Status == ConnectionStatus.Bound)
            {
                string message = $"Bind failed. {nameof(SmppOutbindServerClient)} is already bound to {RemoteEndPoint}. You should call UnBind method and then Bind method.";
                Logger.Error(message);
                throw new SmppException(message);
            }

            // Only bind_receiver is allowed, which fits deliver_sm being the one request this
            // client handles.
            if (pdu.Header.Command != CommandSet.BindReceiver)
            {
                string message = "The bind_receiver command can only be used.";
                Logger.Error(message);
                throw new SmppException(message);
            }

            BindResp response = await SendRequestAsync<Bind, BindResp>(pdu).ConfigureAwait(false);

            // On any other status the response is returned as is and no state changes.
            if (response.Header.Status == CommandStatus.ESME_ROK)
            {
                this.Status = ConnectionStatus.Bound;
                this.SystemID = pdu.SystemId;
                this.SystemType = pdu.SystemType;
                this.StartEnquireLink();
                // Setting BoundEvent releases code waiting for the bind, such as a resend loop
                // blocked on it.
                this.BoundEvent.Set();
            }

            return response;
        }

        internal void OnDeliverSm(DeliverSm data)
        {
            try
            {
                if (this.evDeliverSm is DeliverSmEventHandler evDeliverSmLocal && evDeliverSmLocal.HasExternalSubscriptions() == true)
                {
                    evDeliverSmLocal(this, data);
                }
                else
                {
                    // With no outside subscriber, the PDU is answered with ESME_RINVCMDID.
                    data.Response.Header.Status = CommandStatus.ESME_RINVCMDID;
                    Logger.Warn("No event handler found for received PDU: {0}", data);
                }
            }
            catch (System.Exception x)
            {
                Logger.Error(x, "Failed to handle DeliverSm");
                // Unlike the bind path in the outbind client, the existing response is kept and
                // only its status is changed.
                data.Response.Header.Status = CommandStatus.ESME_RSYSERR;
            }
        }
    }
}
