/*
 * Header element whose single Data byte holds a NationalLanguage value; EncodingDetector uses the
 * last such element in a collection to choose the 7-bit character table.
 */
#region Using Directive

using Solsanex.SMPP.Common;

#endregion

namespace Solsanex.SMPP.Headers
{
    public class NationalLanguageLockingShift : UserDataHeader
    {
        public NationalLanguage Language {
            get
            {
                // Any byte converts to the enum, including values with no named member.
                return (NationalLanguage)Data[0];
            }
            set
            {
				Data[0] = (byte)value;
            }
        }

        public NationalLanguageLockingShift()
        {
            IEI = InformationElementIdentifiers.NationalLanguageLockingShift;
            Data = new byte[1];
        }

		public NationalLanguageLockingShift(NationalLanguage language) : this()
        {
            Language = language;
        }
    }
}
