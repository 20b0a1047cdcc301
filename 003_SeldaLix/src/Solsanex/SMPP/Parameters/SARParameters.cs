using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// TLV parameter to set reference number to a segmented message.<br/>
	/// Used to support concatenated messages.<br/>
	/// </summary>
	public class SARReferenceNumberParamter : TLV
	{
		/// <summary>
		/// Gets or sets the reference number.
		/// </summary>
		public ushort ReferenceNumber
		{
			// Not cached: the number is decoded from Value on every read, so replacing Value
			// changes it, and the setter rewrites Value.
			get { return BufferReader.ReadShort(Value, 0); }
			set { Value = BufferWriter.WriteUShort(value); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SARReferenceNumberParamter"/> class.
		/// Every message being the segment of an original long message can use same random number id
		/// </summary>
		/// <param name="referenceNumber">The reference number.</param>
		public SARReferenceNumberParamter(ushort referenceNumber)
		{
			TagValue        = OptionalTags.SARReferenceNumber;
			// Assigning the property is what builds Value as the two-byte encoding.
			ReferenceNumber = referenceNumber;
		}

		/// <summary>
		/// The raw bytes are taken as they are; ReferenceNumber decodes them on each read.
		/// </summary>
		internal SARReferenceNumberParamter(byte[] data)
		{
			TagValue = OptionalTags.SARReferenceNumber;
			Value = data;
		}
	}

	/// <summary>
	/// TLV parameter to set sequence number to a segmented message.<br/>
	///	Used to support concatenated messages.<br/>
	/// </summary>
	public class SARSequenceNumberParameter : TLV
	{
		/// <summary>
		/// Gets the sequence number.
		/// </summary>
		public byte SequenceNumber { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SARSequenceNumberParameter"/> class.
		/// Every segment of an original long message should have an incremental sequence number (1,2,etc)
		/// For partial long messages coming from a message delivery device it is up to the device to indicate
		/// the original message partial sequence number
		/// </summary>
		/// <param name="sequenceNumber">The sequence number.</param>
		public SARSequenceNumberParameter(byte sequenceNumber)
		{
			TagValue       = OptionalTags.SARSequenceNumber;
			// Sequence numbers start at 1 and must fit in one byte.
			Value          = BufferWriter.WriteByte(sequenceNumber);

			// save result for user
			SequenceNumber = sequenceNumber;
		}

		/// <summary>
		/// Unlike the reference number, the sequence number is decoded once here, so later changes
		/// to Value do not update SequenceNumber.
		/// </summary>
		internal SARSequenceNumberParameter(byte[] data)
		{
			TagValue = OptionalTags.SARSequenceNumber;
			Value = data;

			// save parsed value
			SequenceNumber = BufferReader.ReadByte(data, 0);
		}
	}

	/// <summary>
	/// TLV parameter to specify total number of segments.<br/>
	/// Used to support concatenated messages.<br/>
	/// </summary>
	public class SARTotalSegmentsParameter : TLV
	{
		/// <summary>
		/// Gets the total segments.
		/// </summary>
		public byte TotalSegments { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SARTotalSegmentsParameter"/> class.
		/// All the segments of the orginal message must have an ever increasing counter starting with 1.
		/// The last message will have SAR-total number of segments to equal SAR-sequence number
		/// For partial long messages coming from a message delivery device it is up to the device to indicate
		/// the original message partial sequence total number
		/// </summary>
		/// <param name="totalSegments">The total segments.</param>
		public SARTotalSegmentsParameter(byte totalSegments)
		{
			TagValue      = OptionalTags.SARTotalSegments;
			// A single byte limits the count to 255 segments.
			Value         = BufferWriter.WriteByte(totalSegments);

			// save result for user
			TotalSegments = totalSegments;
		}

		/// <summary>
		/// Decoded once; later changes to Value do not update TotalSegments.
		/// </summary>
		internal SARTotalSegmentsParameter(byte[] data)
		{
			TagValue = OptionalTags.SARTotalSegments;
			Value = data;

			// save parsed value
			TotalSegments = BufferReader.ReadByte(data, 0);
		}
	}
}
