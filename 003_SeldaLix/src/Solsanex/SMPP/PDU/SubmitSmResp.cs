/*
 * The submit_sm reply, carrying the message id and optional parameters. The sequence and request
 * constructors make an ESME_ROK reply that already has a generated MessageId.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
    public class SubmitSmResp : SmppResponse<SubmitSm>, IOptionalParameters
    {
        public string MessageId { get; set; }
        public TLVCollection Parameters { get; internal set; }

        public SubmitSmResp() : this(new SmppHeader(CommandSet.SubmitSmResp))
        {
        }

        public SubmitSmResp(uint sequence) : this(new SmppHeader(CommandSet.SubmitSmResp, CommandStatus.ESME_ROK, sequence))
        {
            // Only this path, also reached from the request constructor, fills MessageId. The two
            // header-only constructors leave it null.
            MessageId = MessageIdGenerator.Generate(16);
        }

        /// <summary>
        /// Creates the response to the request: same sequence number, status ESME_ROK.
        /// </summary>
        public SubmitSmResp(SubmitSm request)
            : this(request.Header.Sequence)
        {
            Request = request;
        }

        public SubmitSmResp(SmppHeader header) : base(header)
        {
            Parameters = new TLVCollection();
        }

        public override string ToString()
        {
            return $"{Header}, MessageId: {MessageId}";
        }
    }
}
