/*
 * Builds the default character table for the GSM encodings as a char array indexed by code, plus a
 * 127-slot extension table in which only a few indices hold a character and every other slot stays
 * '\0'. EncodingDetector reads both properties.
 */
using System;

namespace Solsanex.SMPP.Encodings
{
    public class BasicCharsetMap: IGSMCharsetMap
    {
		public BasicCharsetMap()
		{
            CharacterSet = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ?ÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà".ToCharArray();
            ExtensionSet = new char[127];

            // 128th element is not used
		    for (int i=0;i<ExtensionSet.Length;i++)
                ExtensionSet[i] = '\0';

            // Each index is the code that maps to the character placed there; index 10 holds the
            // control character with code 12 rather than a printable one.
            ExtensionSet[10] = Convert.ToChar(12);
            ExtensionSet[20] = '^';
            ExtensionSet[40] = '{';
            ExtensionSet[41] = '}';
            ExtensionSet[47] = '\\';
            ExtensionSet[60] = '[';
            ExtensionSet[61] = '~';
            ExtensionSet[62] = ']';
            ExtensionSet[64] = '|';
            ExtensionSet[101] = '€';
        }

        public char[] CharacterSet { get; }

        public char[] ExtensionSet { get; }
    }
}
