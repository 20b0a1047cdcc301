/*
 * A TLV for the set_dpf flag: the boolean is turned into bytes by BufferWriter and read back by
 * BufferReader.
 */
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
    public class DPFParameter : TLV
    {
        public bool Requested { get; }

        public DPFParameter(bool requested) : base(OptionalTags.SetDPF, BufferWriter.WriteBool(requested))
        {
            Requested = requested;
        }

        internal DPFParameter(byte[] value) : base(OptionalTags.SetDPF, value)
        {
            Requested = BufferReader.ReadBool(value);
        }
    }
}
