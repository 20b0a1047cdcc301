/*
 * The submit_multi reply: holds the assigned message id, a list of failed destinations, and
 * optional parameters. The request-based constructor links it to its request.
 */
using System.Collections.Generic;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
    public class SubmitMultiResp : SmppResponse<SubmitMulti>, IOptionalParameters
    {
        public string MessageId { get; set; }
        public IList<UnsuccessfulDelivery> UnsuccessfulDeliveries { get; internal set; }
        public TLVCollection Parameters { get; internal set; }

        public SubmitMultiResp() : this(new SmppHeader(CommandSet.SubmitMultiResp))
        {
        }

        /// <summary>
        /// Creates the response to the request: same sequence number, status ESME_ROK.
        /// </summary>
        public SubmitMultiResp(SubmitMulti request)
            : this(new SmppHeader(CommandSet.SubmitMultiResp, CommandStatus.ESME_ROK, request.Header.Sequence))
        {
            // Assigning through the Request setter also gives this response the request's client.
            Request = request;
        }

        public SubmitMultiResp(SmppHeader header) : base(header)
        {
            // Both collections start empty, so a parser or caller can add to them without null
            // checks.
            UnsuccessfulDeliveries = new List<UnsuccessfulDelivery>();
            Parameters = new TLVCollection();
        }

        public override string ToString()
        {
            return $"{Header}, MessageId: {MessageId}";
        }
    }
}
