using Solsanex.SMPP.Common;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Extensions methods for easy clone pdu
	/// </summary>
	public static class PduExtension
	{
		/// <summary>
		/// Clone array of PDU create new instances of the PDU and copy data without any links
		/// </summary>
		/// <typeparam name="TPdu"></typeparam>
		/// <param name="array"></param>
		/// <returns></returns>
		public static TPdu[] ClonePDU<TPdu>(this TPdu[] array) where TPdu : SmppPDU
		{
			// Null input gives null; an empty array gives an empty array.
			if (array == null)
				return null;

			// Every PDU is written and read back with the default mapper, not the mapper of the
			// session the PDU came from.
			var encodingMapper = EncodingMapper.Default;

			List<TPdu> newArray = new List<TPdu>();
			using (MemoryStream stream = new MemoryStream(300))
			{
				using (SmppWriter writer = new SmppWriter(stream, encodingMapper))
				{
					foreach (var pdu in array)
					{
						// All PDUs go into one stream first, then are read back in the same order.
						writer.WritePDU(pdu);
					}

					// Rewind so the reader starts at the first written PDU.
					stream.Position = 0;

					using (SmppStreamReader reader = new SmppStreamReader(stream, encodingMapper))
					{
						while (true)
						{
							try
							{
								// The cast throws InvalidCastException if a read PDU is not a
								// TPdu.
								var newPDU = (TPdu)reader.ReadPDU();
								newArray.Add(newPDU);
							}
							catch (EndOfStreamException)
							{
								// Running out of bytes is the only loop exit; any other read error
								// propagates.
								break;
							}
						}
					}
				}
			}

			return newArray.ToArray();
		}

		/// <summary>
		/// Clone collection of PDU create new instances of the PDU and copy data without any links
		/// </summary>
		/// <typeparam name="TPdu"></typeparam>
		/// <param name="collection"></param>
		/// <returns></returns>
		public static IList<TPdu> ClonePDU<TPdu>(this IList<TPdu> collection) where TPdu : SmppPDU
		{
			// Null input gives null; an empty list gives an empty list.
			if (collection == null)
				return null;

			var encodingMapper = EncodingMapper.Default;

			List<TPdu> newArray = new List<TPdu>();
			using (MemoryStream stream = new MemoryStream())
			{
				using (SmppWriter writer = new SmppWriter(stream, encodingMapper))
				{
					foreach (var pdu in collection)
					{
						writer.WritePDU(pdu);
					}

					stream.Position = 0;

					using (SmppStreamReader reader = new SmppStreamReader(stream, encodingMapper))
					{
						while (true)
						{
							try
							{
								var newPDU = (TPdu) reader.ReadPDU();
								newArray.Add(newPDU);
							}
							catch (EndOfStreamException)
							{
								break;
							}
						}
					}
				}
			}

			// Returns a new List, so the caller's collection is never modified.
			return newArray;
		}

		/// <summary>
		/// Clone pdu
		/// </summary>
		/// <typeparam name="TPdu"></typeparam>
		/// <param name="pdu"></param>
		/// <returns></returns>
		public static TPdu ClonePDU<TPdu>(this TPdu pdu) where TPdu : SmppPDU
		{
			// Null input gives null rather than throwing.
			if (pdu == null)
				return null;

			using (MemoryStream stream = new MemoryStream(300))
			{
				// Uses the writer and reader default constructors, without passing an encoding
				// mapper as the collection overloads do.
				using (SmppWriter writer = new SmppWriter(stream))
				{
					writer.WritePDU(pdu);
					stream.Position = 0;
					
					using (SmppStreamReader reader = new SmppStreamReader(stream))
					{
						return (TPdu) reader.ReadPDU();
					}
				}
			}
		}

		/// <summary>
		/// Serialize smppPdu with encodingMapper into bytes
		/// </summary>
		/// <param name="pdu">smppPdu</param>
		/// <param name="encodingMapper">encodingMapper</param>
		/// <returns>byte array</returns>
		public static byte[] Serialize(this SmppPDU pdu, EncodingMapper encodingMapper)
		{
			using (MemoryStream stream = new MemoryStream(300))
			{
				using (SmppWriter writer = new SmppWriter(stream, encodingMapper))
				{
					writer.WritePDU(pdu);

					// ToArray copies the written bytes, so the result stays valid after the stream
					// is disposed.
					return stream.ToArray();
				}
			}
		}

		/// <summary>
		/// Deserialize byte array to PDU using encoding mapper
		/// </summary>
		/// <typeparam name="TPdu"></typeparam>
		/// <param name="data">byte array</param>
		/// <param name="mapper">encodingMapper</param>
		/// <returns>restored PDU</returns>
		public static TPdu Deserialize<TPdu>(this byte[] data, EncodingMapper mapper) where TPdu : SmppPDU
		{
			// A new reader is created per call; the mapper must match the one used to serialize,
			// or text may decode differently.
			var reader = new SmppReader(mapper);
			var pdu = (TPdu)reader.ReadPDU(data);

			return pdu;
		}

		/// <summary>
		/// Deserialize byte array segment to PDU using encoding mapper
		/// </summary>
		/// <typeparam name="TPdu"></typeparam>
		/// <param name="data">byte array</param>
		/// <param name="mapper">encodingMapper</param>
		/// <returns>restored PDU</returns>
		public static TPdu Deserialize<TPdu>(this ArraySegment<byte> data, EncodingMapper mapper) where TPdu : SmppPDU
		{
			var reader = new SmppReader(mapper);
			var pdu = (TPdu)reader.ReadPDU(data);

			return pdu;
		}

		/// <summary>
		/// Ensures multiparted messages have a non-zero reference number
		/// </summary>
		/// <param name="requests">Requests</param>
		/// <param name="sequenceGenerator">Optional sequence generator to set null reference numbers</param>
		public static IEnumerable<TRequest> EnsureReferenceNumber<TRequest>(this IEnumerable<TRequest> requests, ISequenceGenerator sequenceGenerator)
			where TRequest : SmppRequest
		{
			// Materialises the sequence once so later passes do not enumerate the source again; a
			// null source throws.
			var requestsArray = requests as TRequest[] ?? requests.ToArray();

			// A single request is not concatenated and is returned untouched, even when its
			// reference number is zero.
			if (requestsArray.Count() <= 1)
				return requestsArray;

			// Zero means not generated yet; one number is created lazily and shared by every part
			// that lacks one.
			ushort referenceNumber = 0;

			foreach (var request in requestsArray)
			{
				var userData = request as IUserData;
				if (userData?.UserData?.Headers != null)
				{
					foreach (ConcatenatedShortMessages8bit header in userData.UserData.Headers.Of<ConcatenatedShortMessages8bit>())
					{
						// Parts whose reference is already set keep it.
						if (header.ReferenceNumber != 0)
							continue;

						if (referenceNumber == 0)
						{
							// The generator is required only when some part still has a zero
							// reference.
							if (sequenceGenerator == null)
								throw new ArgumentNullException("sequenceGenerator", "Cannot generate reference number for PDU. Please specify SequenceGenerator or set ReferenceNumber for PDU before sending.");

							referenceNumber = sequenceGenerator.NextReferenceNumber();
						}

						// Only the low byte fits the 8-bit header: a generated 300 is stored as
						// 44.
						header.ReferenceNumber = (byte)referenceNumber;
					}

					// A number already taken for 8-bit headers is reused here instead of drawing a
					// 16-bit one.
					foreach (ConcatenatedShortMessage16bit header in userData.UserData.Headers.Of<ConcatenatedShortMessage16bit>())
					{
						if (header.ReferenceNumber != 0)
							continue;

						if (referenceNumber == 0)
						{
							if (sequenceGenerator == null)
								throw new ArgumentNullException("sequenceGenerator", "Cannot generate reference number for PDU. Please specify SequenceGenerator or set ReferenceNumber for PDU before sending.");

							referenceNumber = sequenceGenerator.Next16bitReferenceNumber();
						}

						header.ReferenceNumber = referenceNumber;
					}
				}

				var optional = request as IOptionalParameters;
				if (optional != null)
				{
					foreach (TLV tlv in optional.Parameters)
					{
						if (tlv.TagValue == OptionalTags.SARReferenceNumber)
						{
							//skip not empty reference number
							if (tlv.Value != null && Array.Exists(tlv.Value, b => b > 0))
								continue;

							if (referenceNumber == 0)
							{
								if (sequenceGenerator == null)
									throw new SmppException("SequenceGenerator is null. Cannot generate reference number for submitted PDU. Please specify SequenceGenerator or set ReferenceNumber for PDU before sending.");

								referenceNumber = sequenceGenerator.Next16bitReferenceNumber();
							}

							tlv.Value = BufferWriter.WriteUShort(referenceNumber);
						}
					}
				}
			}

			// Returns the same array it updated, so callers see the changes in the original PDU
			// objects when the input was an array.
			return requestsArray;
		}
	}
}
