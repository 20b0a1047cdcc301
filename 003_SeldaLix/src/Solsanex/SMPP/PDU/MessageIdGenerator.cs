/*
 * Builds random digit strings of the requested length: each cryptographically random byte is
 * reduced by modulo to index a digit table.
 */
using System.Text;
using System.Security.Cryptography;

namespace Solsanex.SMPP.PDU
{
	internal class MessageIdGenerator
	{
		static readonly RandomNumberGenerator s_crypto = RandomNumberGenerator.Create();
		static readonly char[] s_chars = "1234567890".ToCharArray();

		public static string Generate(int size = 16)
		{
			byte[] data = new byte[size];
			s_crypto.GetNonZeroBytes(data);

			var result = new StringBuilder(size);
			// Example: byte 12 gives 12 % 9 = 3, appending '4'.
			foreach (byte b in data)
				result.Append(s_chars[b % (s_chars.Length - 1)]);

			return result.ToString();
		}
	}
}
