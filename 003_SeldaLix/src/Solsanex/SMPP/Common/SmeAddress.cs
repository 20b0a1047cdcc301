/*
 * Holds an SME address with its type of number and numbering plan. The single-string constructor
 * guesses both from the string's shape, while the three-argument constructor takes them as given.
 * ToString returns just the address.
 */
namespace Solsanex.SMPP.Common
{
    public class SmeAddress : IAddress
    {
        public AddressTON TON { get; set; }
        public AddressNPI NPI { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Only the address is set; TON and NPI keep their enum default values.
        /// </summary>
        public SmeAddress()
        {
            Address = string.Empty;
        }

        public SmeAddress(string address)
        {
            Address = address;
            TON = GetAddrTon(address);
            NPI = GetAddrNpi(address);
        }

        public SmeAddress(string address, AddressTON ton, AddressNPI npi)
        {
            TON = ton;
            NPI = npi;
            Address = address;
        }

        /// <summary>
        /// A leading "+" means International, and any non-digit means Alphanumeric. All-digit
        /// addresses go by length: up to 5 gives NetworkSpecific, exactly 8 gives National, over 8
        /// gives International. "1234567" (6 or 7 digits) gives Unknown.
        /// </summary>
        private static AddressTON GetAddrTon(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return AddressTON.Unknown;
            }

            if (address.StartsWith("+"))
            {
                return AddressTON.International;
            }

            for (var i = 0; i < address.Length; i++)
            {
                if (!char.IsDigit(address, i))
                {
                    return AddressTON.Alphanumeric;
                }
            }

            if (address.Length <= 5)
            {
                return AddressTON.NetworkSpecific;
            }

            if (address.Length == 8)
            {
                return AddressTON.National;
            }

            if (address.Length > 8)
            {
                return AddressTON.International;
            }

            return AddressTON.Unknown;
        }

        /// <summary>
        /// Length is checked before the digit scan, so "AB" gives Unknown without a scan. All-digit
        /// addresses longer than 5 give ISDN, so "1234567" gets ISDN even though its TON is
        /// Unknown.
        /// </summary>
        private static AddressNPI GetAddrNpi(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return AddressNPI.Unknown;
            }

            if (address.StartsWith("+"))
            {
                return AddressNPI.ISDN;
            }

            if (address.Length <= 5)
            {
                return AddressNPI.Unknown;
            }

            for (var i = 0; i < address.Length; i++)
            {
                if (!char.IsDigit(address, i))
                {
                    return AddressNPI.Unknown;
                }
            }

            return AddressNPI.ISDN;
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
