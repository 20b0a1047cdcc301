using System;

namespace Solsanex.SMPP.Parameters
{
    /// <summary>
    /// A TLV carrying a 32-bit signed integer as four bytes in big-endian order. One constructor
    /// encodes a number, the other decodes received data.
    /// </summary>
    public abstract class IntParameter : TLV
    {
        protected int Number { get; }

        protected IntParameter(ushort tag, int number)
        {
            Tag = tag;
            Number = number;
            // Bytes are written in network byte order (big-endian).
            Value = new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
        }

        protected IntParameter(ushort tag, byte[] data)
        {
            Tag = tag;
            Value = data;

            if (data.Length != 4) throw new ArgumentException("Data must be 4 bytes long");
            Number = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        }
    }
}
