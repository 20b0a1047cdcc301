/*
 * Creates a header element from an identifier and a data array, choosing a typed subclass for five
 * known identifiers and a plain UserDataHeader for any other.
 */
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Headers
{
    class UserDataHeaderFactory
    {
        public static UserDataHeader Create(InformationElementIdentifiers iei, byte[] data)
        {
            // The cast keeps only the low byte of the enum value.
            return Create((byte)iei, data);
        }

        /// <summary>
        /// For example, identifier 0x24 with data { 1 } yields a NationalLanguageSingleShift whose
        /// Language is read from that byte.
        /// </summary>
        public static UserDataHeader Create(byte iei, byte[] data)
        {
            UserDataHeader header;
            switch (iei)
            {
                case 0x00: // Concatenated short messages, 8-bit reference number
                    header = new ConcatenatedShortMessages8bit();
                    break;

                case 0x08: // Concatenated short messages, 16-bit reference number
                    header = new ConcatenatedShortMessage16bit();
                    break;

                case 0x05: // Application port addressing scheme, 16 bit address
                    header = new ApplicationPortAddressingScheme16bit();
                    break;

                case 0x24: // National language single shift
                    header = new NationalLanguageSingleShift();
                    break;

                case 0x25: // National language locking shift
                    header = new NationalLanguageLockingShift();
                    break;

                default:
                    header = new UserDataHeader(iei, data);
                    break;
            }
            // This replaces the array each typed constructor allocated, so the typed accessors
            // read and write the caller's array at whatever length it has.
            header.Data = data;
            return header;
        }
    }
}
