namespace Solsanex.SMPP.PDU
{
    /// <summary>
    /// Reply to UnBind. It carries only the header, including the status.
    /// </summary>
    public class UnBindResp : SmppResponse<UnBind>
    {
        public UnBindResp() : this(new Common.SmppHeader(Common.CommandSet.UnbindResp))
        {
        }

        /// <summary>
        /// Creates the response to the request: same sequence number, status ESME_ROK.
        /// </summary>
        public UnBindResp(UnBind request)
            : this(new Common.SmppHeader(Common.CommandSet.UnbindResp, Common.CommandStatus.ESME_ROK, request.Header.Sequence))
        {
            Request = request;
        }

        public UnBindResp(Common.SmppHeader header) : base(header)
        {
        }
    }
}
