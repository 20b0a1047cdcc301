/*
 * Wraps a non-zero uint stream identifier. Zero is reserved on the wire: encoding null writes 0 as
 * a 4-byte value through BinaryProcedures, and decoding 0 returns null rather than throwing in the
 * constructor. Equality and hashing compare only Id.
 */
using System;
using System.IO;

namespace SeldaLix.SUBT
{
	public class StreamId
	{
		public readonly uint Id;
		
		public const int EncodedSize = 4;

		public StreamId(uint id)
		{
			if (id == 0u)
				throw new ArgumentException("id");
			this.Id = id;
		}

		public override string ToString()
		{
			return string.Format("{0}", this.Id);
		}
		
		public override bool Equals(object obj)
		{
			// Casting a null or a differently typed argument throws instead of returning false.
			return ((StreamId)obj).Id == this.Id;
		}
		
		public override int GetHashCode()
		{
			return this.Id.GetHashCode();
		}
		
		public static void Encode(StreamId streamId, byte[] data, ref int index)
		{
			// A null stream is written as 0, which Decode maps back to null.
			BinaryProcedures.EncodeUInt32(data, ref index, streamId?.Id ?? 0u);
		}

		
		
		public static void Encode(BinaryWriter writer, StreamId streamId)
		{
			BinaryProcedures.EncodeUInt32(writer, streamId?.Id ?? 0u);
		}
		
		public static StreamId Decode(byte[] data, ref int index)
		{
			uint id = BinaryProcedures.DecodeUInt32(data, ref index);
			if (id == 0u)
				return null;
			return new StreamId(id);
		}
		
		public static StreamId Decode(BinaryReader reader)
		{
			uint id = BinaryProcedures.DecodeUInt32(reader);
			if (id == 0u)
				return null;
			return new StreamId(id);
		}
		
	}
}
