/*
 * The unbind request. It has no body fields, and its reply type is UnBindResp.
 */
namespace Solsanex.SMPP.PDU
{
    public class UnBind : SmppRequest<UnBindResp>
    {
        public UnBind() : this(new Common.SmppHeader(Common.CommandSet.Unbind))
        {
        }

        public UnBind(Common.SmppHeader header) : base(header)
        {
        }
    }
}
