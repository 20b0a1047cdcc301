using System.Globalization;
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// Description: The network error code derived from the message delivery failure.
	/// </summary>
	public class NetworkErrorCodeParameter : TLV
	{
		/// <summary>
		/// Gets the type of the GSM network.
		/// </summary>
		public byte NetworkType { get; }

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public string ErrorCode { get; }

		/// <summary>
		/// Creates ANSI-136 network error code.
		/// </summary>
		/// <param name="errorCode">The error code. Dimensions: 2 digit.</param>
		/// <returns>NetworkErrorCodeParameter.</returns>
		public static NetworkErrorCodeParameter ANSI136(string errorCode)
		{
			// Network type byte is 1 here; IS95 uses 2 and GSM uses 3.
			return new NetworkErrorCodeParameter(1, errorCode);
		}

		/// <summary>
		/// Creates IS-95 parameters network error code.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <returns>NetworkErrorCodeParameter.</returns>
		public static NetworkErrorCodeParameter IS95(string errorCode)
		{
			return new NetworkErrorCodeParameter(2, errorCode);
		}

		/// <summary>
		/// Creates GSM network error code.
		/// </summary>
		/// <param name="errorCode">The error code. Dimensions: 3 digit</param>
		/// <returns>NetworkErrorCodeParameter.</returns>
		public static NetworkErrorCodeParameter GSM(string errorCode)
		{
			return new NetworkErrorCodeParameter(3, errorCode);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetworkErrorCodeParameter"/> class.
		/// </summary>
		/// <param name="networkType">The type of network.</param>
		/// <param name="errorCode">The network specific error code.</param>
		public NetworkErrorCodeParameter(byte networkType, string errorCode)
		{
			TagValue = OptionalTags.NetworkErrorCode; 
			// Fixed three-byte layout: one network-type byte, then the code as an unsigned short
			// at offset 1.
			Value    = new byte[3];

			Value[0] = networkType;
			
			ushort code = 0;
			// A null or empty code, or one that does not parse as an unsigned 16-bit number, is
			// written as zero, while ErrorCode still keeps the caller's string.
			if (!string.IsNullOrEmpty(errorCode) && !ushort.TryParse(errorCode, out code))
			{
				code = 0;
			}

			BufferWriter.WriteUShort(code, Value, 1);

			NetworkType = networkType;
			ErrorCode   = errorCode;
		}

		internal NetworkErrorCodeParameter(byte[] data)
		{
			TagValue = OptionalTags.NetworkErrorCode;
			Value    = data;

			NetworkType = BufferReader.ReadByte(data, 0); 
			// Read back as zero-padded text of at least three digits, e.g. a code of 5 becomes
			// "005".
			ErrorCode   = BufferReader.ReadShort(data, 1).ToString("000", CultureInfo.InvariantCulture);
		}
	}
}
