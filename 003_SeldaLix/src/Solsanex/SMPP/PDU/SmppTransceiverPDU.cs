/*
 * Base classes for requests and responses. SmppRequest keeps send and receive timing, builds the
 * right PDU class from a parsed header, and maps a request command to its response command.
 * SmppResponse<TRequest> links a response to its request and takes that request's client, so both
 * resolve encodings through one client.
 */
using Solsanex.SMPP.Common;
using System;

namespace Solsanex.SMPP.PDU
{
    public abstract class SmppRequest : SmppPDU
    {
        internal SendStat SendStat;
        internal ReceiveStat ReceiveStat;

        /// <summary>
        /// The outgoing case counts from send completion, or from send start if completion was
        /// never recorded, to the arrival of the response. Example: SendStarted 100, SendCompleted
        /// 0, ResponseReceived 150 gives 50. The incoming case counts from receipt to sending our
        /// reply; with neither stat set the result is 0.
        /// </summary>
        internal long GetResponseTime()
        {
            if (SendStat.Initiated > 0)
            {
                var started = SendStat.SendCompleted;
                if (started == 0)
                    started = SendStat.SendStarted;

                return SendStat.ResponseReceived - started;
            }
            else if (ReceiveStat.Received > 0)
            {
                return ReceiveStat.SendResponse - ReceiveStat.Received;
            }

            return 0;
        }

        /// <summary>
        /// Builds the PDU class for the header's command, replies included. All three bind commands
        /// share Bind or BindResp, so the exact command lives only in the header. A command with no
        /// case throws.
        /// </summary>
        internal static SmppPDU CreatePDU(SmppHeader header)
        {
            switch (header.Command)
            {
                case CommandSet.BindReceiver:
                case CommandSet.BindTransmitter:
                case CommandSet.BindTransceiver:
                    return new Bind(header);
                case CommandSet.QuerySm:
                    return new QuerySm(header);
                case CommandSet.SubmitSm:
                    return new SubmitSm(header);
                case CommandSet.DeliverSm:
                    return new DeliverSm(header);
                case CommandSet.Unbind:
                    return new UnBind(header);
                case CommandSet.CancelSm:
                    return new CancelSm(header);
                case CommandSet.ReplaceSm:
                    return new ReplaceSm(header);
                case CommandSet.Outbind:
                    return new OutBind(header);
                case CommandSet.EnquireLink:
                    return new EnquireLink(header);
                case CommandSet.SubmitMulti:
                    return new SubmitMulti(header);
                case CommandSet.AlertNotification:
                    return new AlertNotification(header);
                case CommandSet.DataSm:
                    return new DataSm(header);
                case CommandSet.GenericNack:
                    return new GenericNack(header);
                case CommandSet.BindReceiverResp:
                case CommandSet.BindTransmitterResp:
                case CommandSet.BindTransceiverResp:
                    return new BindResp(header);
                case CommandSet.QuerySmResp:
                    return new QuerySmResp(header);
                case CommandSet.SubmitSmResp:
                    return new SubmitSmResp(header);
                case CommandSet.DeliverSmResp:
                    return new DeliverSmResp(header);
                case CommandSet.UnbindResp:
                    return new UnBindResp(header);
                case CommandSet.CancelSmResp:
                    return new CancelSmResp(header);
                case CommandSet.ReplaceSmResp:
                    return new ReplaceSmResp(header);
                case CommandSet.EnquireLinkResp:
                    return new EnquireLinkResp(header);
                case CommandSet.SubmitMultiResp:
                    return new SubmitMultiResp(header);
                case CommandSet.DataSmResp:
                    return new DataSmResp(header);
                default:
                    throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        /// <summary>
        /// Unlike CreatePDU, this keeps the three bind commands apart, because each has its own
        /// response command. Outbind, AlertNotification, GenericNack and every response command
        /// have no case here and throw NotSupportedException.
        /// </summary>
        internal static CommandSet GetResponseCommand(CommandSet requestCommand)
        {
            switch (requestCommand)
            {
                case CommandSet.BindReceiver:
                    return CommandSet.BindReceiverResp;

                case CommandSet.BindTransmitter:
                    return CommandSet.BindTransmitterResp;

                case CommandSet.BindTransceiver:
                    return CommandSet.BindTransceiverResp;

                case CommandSet.QuerySm:
                    return CommandSet.QuerySmResp;

                case CommandSet.SubmitSm:
                    return CommandSet.SubmitSmResp;

                case CommandSet.DeliverSm:
                    return CommandSet.DeliverSmResp;

                case CommandSet.Unbind:
                    return CommandSet.UnbindResp;

                case CommandSet.ReplaceSm:
                    return CommandSet.ReplaceSmResp;

                case CommandSet.CancelSm:
                    return CommandSet.CancelSmResp;

                case CommandSet.EnquireLink:
                    return CommandSet.EnquireLinkResp;

                case CommandSet.SubmitMulti:
                    return CommandSet.SubmitMultiResp;

                case CommandSet.DataSm:
                    return CommandSet.DataSmResp;
                default:
                    throw new NotSupportedException();
            }
        }

        protected SmppRequest(SmppHeader header) : base(header)
        {
        }

        public override string ToString()
        {
            return $"{Header.Command.ToString()}, Sequence: {Header.Sequence}";
        }
    }

    /// <summary>
    /// Non-generic base that lets code handle any response without knowing its request type, as
    /// SetRequest and GetRequest do.
    /// </summary>
    public abstract class SmppResponse : SmppPDU
    {
        protected SmppResponse(SmppHeader header) : base(header)
        {
        }
    }

    public abstract class SmppResponse<TRequest> : SmppResponse
        where TRequest : SmppRequest
    {
        private TRequest _request;
        public TRequest Request
        {
            get => _request;
            // A request with a client gives that client to the response. Assigning null, or a
            // request with no client, leaves the response's current client as it is.
            set
            {
                _request = value;
                if (value?.Client != null)
                    SetClient(value.Client);
            }
        }

        protected SmppResponse(SmppHeader header) : base(header)
        {
        }
    }
}
