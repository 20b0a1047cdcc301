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

        public UnBindResp(Common.SmppHeader header) : base(header)
        {
        }
    }
}
