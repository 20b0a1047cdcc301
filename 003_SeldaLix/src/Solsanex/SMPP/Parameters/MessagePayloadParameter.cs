/*
 * A TLV that carries the message_payload bytes exactly as given.
 */
namespace Solsanex.SMPP.Parameters
{
    public class MessagePayloadParameter : TLV
    {
        public MessagePayloadParameter(byte[] data)
        {
            TagValue = OptionalTags.MessagePayload;
            Value = data;
        }
    }
}
