/*
 * A TLV whose value is packed BCD: two decimal or hex digits per byte, right-aligned in the
 * requested byte length. One constructor encodes text to bytes, the other decodes received bytes
 * back to text.
 */
using System;
using System.Text;

namespace Solsanex.SMPP.Parameters
{
    public abstract class BcdParameter : TLV
    {
        protected string Text { get; set; }

        protected BcdParameter(ushort tag, int length, string text)
        {
            Tag = tag;
            Text = text;
            Value = ConvertStringToBcd(text, length);
        }

        protected BcdParameter(ushort tag, byte[] data)
        {
            Tag = tag;
            Value = data;
            Text = ConvertBcdToString(data);
        }

        private static string ConvertBcdToString(byte[] bcd)
        {
            var sb = new StringBuilder(bcd.Length * 2);
            foreach (var b in bcd)
            {
                sb.Append(b.ToString("X2"));
            }

            // Each byte becomes two hex digits, and then leading zeros are trimmed. [0x01,0x23]
            // gives "0123", then "123"; an all-zero value gives an empty string.
            return sb.ToString().TrimStart('0');
        }

        private static byte[] ConvertStringToBcd(string value, int length = 0)
        {
            // An odd digit count gets a leading "0" so the digits split into whole bytes: "123"
            // becomes "0123".
            if (value.Length % 2 != 0)
                value = ("0" + value);

            int size = value.Length / 2;
            // Digits fill from the last byte, and unused leading bytes stay 0. "123" with length 3
            // gives [0x00,0x01,0x23]. Text longer than length grows the array beyond length.
            var bytesLength = Math.Max(length, size);

            var bytes = new byte[bytesLength];
            var index = bytesLength - 1;
            for (int i = value.Length - 2; i >= 0; i -= 2)
            {
                var s = value.Substring(i, 2);
                // Each pair is parsed as hex, so a character outside 0-9 and A-F throws
                // FormatException.
                bytes[index] = Convert.ToByte(s, 16);
                index--;
            }

            return bytes;
        }
    }
}
