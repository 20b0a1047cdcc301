/*
 * Wraps a non-empty Guid that identifies a peer. On the wire, the empty Guid stands for a missing
 * peer: both Encode overloads write empty-Guid bytes for null, and both Decode overloads turn them
 * back into null. One pair works on a byte array with a ref index cursor, the other on a
 * BinaryWriter or BinaryReader. Equality and hashing use only the Guid.
 */
using System;
using System.IO;

namespace SeldaLix.SUBT
{
	public class PeerId
	{
		public readonly Guid Guid;
		
		public const int EncodedSize = 16;

		public string GuidString
		{
			get
			{
				return this.Guid.ToString();
			}
		}

		public PeerId(Guid guid)
		{
			if (guid.Equals(Guid.Empty))
				throw new ArgumentException("guid");
			this.Guid = guid;
		}
		
		public override string ToString()
		{
			return string.Format("{0}", this.Guid);
		}
		
		public override bool Equals(object obj)
		{
			// Any other type throws InvalidCastException, and a null argument fails when Guid is
			// read.
			PeerId b = (PeerId)obj;
			return b.Guid.Equals(this.Guid);
		}
		
		public override int GetHashCode()
		{
			return this.Guid.GetHashCode();
		}

		public static void Encode(PeerId peerId, byte[] data, ref int index)
		{
			// Needs 16 bytes of room in data starting at index; the cursor then moves past them.
			Array.Copy(peerId?.Guid.ToByteArray() ?? Guid.Empty.ToByteArray(), 0, data, index,
				EncodedSize);
			index += EncodedSize;
		}


		
		public static void Encode(BinaryWriter writer, PeerId peerId)
		{
			byte[] bytes = peerId?.Guid.ToByteArray() ?? Guid.Empty.ToByteArray();
			writer.Write(bytes);
		}

		public static PeerId Decode(byte[] data, ref int index)
		{
			byte[] bytes = new byte[EncodedSize];
			Array.Copy(data, index, bytes, 0, EncodedSize);
			index += EncodedSize;
			Guid guid = new Guid(bytes);
			if (guid.Equals(Guid.Empty))
				return null;
			return new PeerId(guid);
		}
		
		public static PeerId Decode(BinaryReader reader)
		{
			// Near the end of the stream ReadBytes can return fewer than 16 bytes, and the Guid
			// constructor then throws.
			byte[] bytes = reader.ReadBytes(EncodedSize);
			Guid guid = new Guid(bytes);
			if (guid.Equals(Guid.Empty))
				return null;
			return new PeerId(guid);
		}

	}
}
