/*
 * Header element for one part of a concatenated message with an 8-bit reference: its 3 Data bytes
 * hold ReferenceNumber, Total and SequenceNumber in that order, each limited to 0–255.
 */
#region Using Directive

using Solsanex.SMPP.Common;

#endregion

namespace Solsanex.SMPP.Headers
{
    public class ConcatenatedShortMessages8bit : UserDataHeader
    {
        public ConcatenatedShortMessages8bit()
        {
            IEI = InformationElementIdentifiers.ConcatenatedShortMessages8bit;
            Data = new byte[3];
        }

        /// <summary>
        /// Chains to this() so the 3-byte Data array exists before the property setters write to
        /// it.
        /// </summary>
        public ConcatenatedShortMessages8bit(byte refNum, byte total, byte seqNum) : this()
        {
            ReferenceNumber = refNum;
            Total = total;
            SequenceNumber = seqNum;
        }

        public byte ReferenceNumber
        {
            get { return Data[0]; }
            set { Data[0] = value; }
        }

        public byte Total
        {
            get { return Data[1]; }
            set { Data[1] = value; }
        }

        public byte SequenceNumber
        {
            get { return Data[2]; }
            set { Data[2] = value; }
        }
    }
}
