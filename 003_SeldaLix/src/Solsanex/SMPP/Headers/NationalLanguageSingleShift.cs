#region Using Directive

using Solsanex.SMPP.Common;

#endregion

namespace Solsanex.SMPP.Headers
{
    /// <summary>
    /// Header element whose single Data byte holds a NationalLanguage value; EncodingDetector uses
    /// the last such element in a collection to choose the extension table.
    /// </summary>
    public class NationalLanguageSingleShift : UserDataHeader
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

        public NationalLanguageSingleShift()
        {
            IEI = InformationElementIdentifiers.NationalLanguageSingleShift;
            Data = new byte[1];
        }

        public NationalLanguageSingleShift(NationalLanguage language) : this()
        {
            Language = language;
        }
    }
}
