using System;

namespace Solsanex.SMPP.Parameters
{
    public abstract class IntParameter : TLV
    {
        protected int Number { get; }

        protected IntParameter(ushort tag, int number)
        {
            Tag = tag;
            Number = number;
            // BitConverter writes host byte order, which is little-endian on x86 and x64.
            Value = BitConverter.GetBytes(number);
        }

        protected IntParameter(ushort tag, byte[] data)
        {
            Tag = tag;
            Value = data;

            // Value is assigned before the check, but any length other than 4 throws.
            if (data.Length != 4) throw new ArgumentException("Data must be 4 bytes long");
            Number = BitConverter.ToInt32(data, 0);
        }
    }
}
