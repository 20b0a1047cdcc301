/*
 * Gets the raw message bytes and the text encoding of a PDU. GetMessageBytes takes the short
 * message, or the message_payload parameter when there is none. When the short message starts with
 * a user data header and the client encoding is GSM packed, it calls GetEncoding to see this and
 * removes the filler bits. GetEncoding passes the data coding and headers to an EncodingDetector
 * built from the PDU's mapper.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Parameters;
using System;

namespace Solsanex.SMPP.PDU
{
    public static class SmppMessageExtension
    {
        public static byte[] GetMessageBytes<TPDU>(this TPDU pdu) where TPDU : SmppPDU
        {
            if (pdu == null)
                throw new ArgumentNullException(nameof(pdu), "SMPP PDU is null.");

            var u = (pdu as IUserData)?.UserData;
            if (u != null && u.ShortMessage != null && u.ShortMessage.Length > 0)
            {
                var bytes = u.ShortMessage;

                if (u.Headers.Count > 0 && pdu.GetEncoding().Client is GSMPackedEncoding)
                {
                    var header = SmppWriter.WriteUserDataHeaders(u.Headers);
                    // Filler is the bit count that pads the header to a 7-bit boundary. Example: a
                    // 6-byte header is 48 bits, 48 % 7 = 6, (7 - 6) % 7 = 1 filler bit; a 7-byte
                    // header gives 0.
                    var filler = (7 - (header.Length * 8) % 7) % 7;

                    bytes = GSMPackedEncoding.RemoveFiller(Convert.ToByte(filler), bytes);
                }

                return bytes;
            }
            else
            {
                // If there is no short message then we need check message_payload
                var op = pdu as IOptionalParameters;
                // A PDU with no optional parameters gives null here.
                return op?.Parameters[OptionalTags.MessagePayload]; 
            }
        }

        internal static TextEncoding GetEncoding<T>(this T message) where T : SmppPDU
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message), "SMPP message is null.");

            var detector = new EncodingDetector(message.GetEncodingMapper() ?? EncodingMapper.Default);
            var headers = (message as IUserData)?.UserData?.Headers;
            // PDUs without a data_coding field are decoded as GSM7.
            var dataCoding = (message as IDataCoding)?.DataCoding ?? DataCodings.GSM7;
            return detector.GetEncoding(dataCoding, headers);
        }

        public static string GetMessageText(this SmppPDU pdu, EncodingMapper mapper)
        {
            if (mapper == null)
                throw new ArgumentNullException(nameof(mapper));

            return mapper.GetMessageText(pdu);
        }
    }
}
