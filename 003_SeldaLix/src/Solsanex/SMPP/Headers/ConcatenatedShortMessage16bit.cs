/*
 * Header element for one part of a concatenated message with a 16-bit reference: Data has 4 bytes,
 * with the reference number at offsets 0–1, Total at offset 2 and SequenceNumber at offset 3.
 */
#region Using Directive

using Solsanex.SMPP.Common;

#endregion

namespace Solsanex.SMPP.Headers
{
    public class ConcatenatedShortMessage16bit : UserDataHeader
    {
        public ConcatenatedShortMessage16bit()
        {
            IEI = InformationElementIdentifiers.ConcatenatedShortMessage16bit;
            Data = new byte[4];
        }

        /// <summary>
        /// Chains to this() so Data is allocated before the setters write; Total and SequenceNumber
        /// are one byte each, so values run from 0 to 255.
        /// </summary>
        public ConcatenatedShortMessage16bit(ushort refNum, byte total, byte seqNum) : this()
        {
            ReferenceNumber = refNum;
            Total = total;
            SequenceNumber = seqNum;
        }

        public ushort ReferenceNumber
        {
            get { return BufferReader.ReadShort(Data, 0); }
            set
            {
                BufferWriter.WriteUShort(value, Data, 0);
            }
        }

        public byte Total
        {
            get { return Data[2]; }
            set { Data[2] = value; }
        }

        public byte SequenceNumber
        {
            get { return Data[3]; }
            set { Data[3] = value; }
        }
    }
}
