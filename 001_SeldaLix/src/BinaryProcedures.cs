using System;
using System.IO;
using System.Net;
using System.Text;

namespace SeldaLix
{
	/// <summary>
	/// Little-endian packet building blocks (BinaryWriter/BinaryReader) of the CCP and SUBT wire formats.
	/// </summary>
	public static class BinaryProcedures
	{
		public static void CreateBinaryWriter(out MemoryStream ms, out BinaryWriter writer)
		{
			ms = new MemoryStream();
			writer = new BinaryWriter(ms);
		}
		public static BinaryReader CreateBinaryReader(byte[] data, int index)
		{
			return new BinaryReader(new MemoryStream(data, index, data.Length - index));
		}

		/// <summary>
		/// 4 address bytes, then the port as UInt16
		/// </summary>
		public static void EncodeIPEndPoint_ipv4(BinaryWriter writer, IPEndPoint ep)
		{
			writer.Write(ep.Address.MapToIPv4().GetAddressBytes());
			writer.Write((ushort)ep.Port);
		}
		public static IPEndPoint DecodeIPEndPoint_ipv4(BinaryReader reader)
		{
			return new IPEndPoint(new IPAddress(reader.ReadBytes(4)), reader.ReadUInt16());
		}

		/// <summary>
		/// one length byte, then the ASCII bytes; with allowNull, null is written as length 255
		/// </summary>
		public static void EncodeString1ASCII(BinaryWriter writer, string value, bool allowNull)
		{
			if (value == null)
			{
				if (!allowNull) throw new ArgumentNullException(nameof(value));
				writer.Write((byte)255);
				return;
			}
			var bytes = Encoding.ASCII.GetBytes(value);
			if (bytes.Length >= 255) throw new ArgumentException("string is too long", nameof(value));
			writer.Write((byte)bytes.Length);
			writer.Write(bytes);
		}
		public static string DecodeString1ASCII(BinaryReader reader)
		{
			var length = reader.ReadByte();
			return length == 255 ? null : Encoding.ASCII.GetString(reader.ReadBytes(length));
		}

		public static void EncodeUInt32(byte[] data, ref int index, uint value)
		{
			data[index++] = (byte)value; data[index++] = (byte)(value >> 8); data[index++] = (byte)(value >> 16); data[index++] = (byte)(value >> 24);
		}
		public static void EncodeUInt32(BinaryWriter writer, uint value) { writer.Write(value); }
		public static uint DecodeUInt32(byte[] data, ref int index)
		{
			uint r = (uint)(data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24);
			index += 4;
			return r;
		}
		public static uint DecodeUInt32(BinaryReader reader) { return reader.ReadUInt32(); }
	}
}
