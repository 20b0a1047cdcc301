/*
 * Gives requests that have a paired response type a typed Response slot.
 */
namespace Solsanex.SMPP.PDU
{
    public abstract class SmppRequest<TResponse> : SmppRequest where TResponse : SmppResponse
    {
        public TResponse Response { get; set; }

        protected SmppRequest(Common.SmppHeader header) : base(header)
        {
        }
    }
}
