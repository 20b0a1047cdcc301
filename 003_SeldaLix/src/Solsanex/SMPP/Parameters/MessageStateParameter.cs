/*
 * A TLV for message_state. The enum is written as one byte, and received data is read back from
 * byte 0.
 */
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
    public class MessageStateParameter : TLV
    {
        public MessageState State { get; }

        public MessageStateParameter(MessageState state)
        {
            TagValue = OptionalTags.MessageState;
            Value = BufferWriter.WriteByte((byte)state);
            State = state;
        }

        internal MessageStateParameter(byte[] data)
        {
            TagValue = OptionalTags.MessageState;
            Value = data;
            State = (MessageState)BufferReader.ReadByte(data, 0);
        }
    }
}
