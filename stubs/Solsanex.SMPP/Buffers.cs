// Stand-in for the SMPP library's big-endian buffer writer/reader and the PDU header.
using System;
using System.IO;
using System.Text;

namespace Solsanex.SMPP.Common
{
	public class SmppHeader
	{
		public CommandSet Command { get; set; }
		public CommandStatus Status { get; set; }
		public uint Sequence { get; set; }

		public SmppHeader(CommandSet command) : this(command, CommandStatus.ESME_ROK, 0) { }

		public SmppHeader(CommandSet command, CommandStatus status, uint sequence)
		{
			Command = command;
			Status = status;
			Sequence = sequence;
		}

		public override string ToString() => $"{Command}, Status: {Status}, Sequence: {Sequence}";
	}

	/// <summary>Writes SMPP fields in network byte order.</summary>
	internal class BufferWriter : IDisposable
	{
		private readonly MemoryStream _stream = new MemoryStream(256);

		public int Position => (int)_stream.Position;

		public static byte[] WriteBool(bool value) => new[] { value ? (byte)1 : (byte)0 };
		public static byte[] WriteByte(byte value) => new[] { value };
		public static byte[] WriteUShort(ushort value) { var b = new byte[2]; WriteUShort(value, b, 0); return b; }
		public static void WriteUShort(ushort value, byte[] buffer, int offset) { buffer[offset] = (byte)(value >> 8); buffer[offset + 1] = (byte)value; }
		public static byte[] WriteInt32(int value) => WriteUInt32((uint)value);
		public static void WriteInt32(int value, byte[] buffer, int offset) => WriteUInt32((uint)value, buffer, offset);
		public static byte[] WriteUInt32(uint value) { var b = new byte[4]; WriteUInt32(value, b, 0); return b; }

		public static void WriteUInt32(uint value, byte[] buffer, int offset)
		{
			for (int i = 0; i < 4; i++)
				buffer[offset + i] = (byte)(value >> (24 - 8 * i));
		}

		public static byte[] WriteCOctetString(string value, Encoding encoding)
		{
			var bytes = encoding.GetBytes(value ?? string.Empty);
			Array.Resize(ref bytes, bytes.Length + 1);
			return bytes;
		}

		public void Write(byte value) => _stream.WriteByte(value);
		public void Write(byte[] value) { if (value != null) _stream.Write(value, 0, value.Length); }
		public void Write(ushort value) => Write(WriteUShort(value));
		public void Write(int value) => Write(WriteInt32(value));
		public void Write(uint value) => Write(WriteUInt32(value));
		public void WriteCString(string value) => WriteCString(value, Encoding.ASCII);
		public void WriteCString(string value, Encoding encoding) => Write(WriteCOctetString(value, encoding));

		/// <summary>A fixed-length C-string field (such as a time of 17 octets): empty, or up to length-1 characters and a null.</summary>
		public void WriteFString(string value, int length)
		{
			if (!string.IsNullOrEmpty(value) && value.Length > length - 1)
				value = value.Substring(0, length - 1);
			WriteCString(value);
		}

		public byte[] GetBuffer() => _stream.ToArray();

		public void Dispose() => _stream.Dispose();
	}

	/// <summary>Reads SMPP fields in network byte order.</summary>
	internal class BufferReader : IDisposable
	{
		private readonly byte[] _data;
		private readonly int _end;

		/// <summary>Position in the underlying array.</summary>
		public int Offset { get; private set; }
		public int Remaining => _end - Offset;

		public BufferReader(byte[] data) : this(new ArraySegment<byte>(data)) { }

		public BufferReader(ArraySegment<byte> data)
		{
			_data = data.Array;
			Offset = data.Offset;
			_end = data.Offset + data.Count;
		}

		public static bool ReadBool(byte[] data) => data != null && data.Length > 0 && data[0] != 0;
		public static byte ReadByte(byte[] data, int offset) => data[offset];
		public static ushort ReadShort(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);

		public static string ReadCString(byte[] data, Encoding encoding)
		{
			int n = Array.IndexOf(data, (byte)0);
			return encoding.GetString(data, 0, n < 0 ? data.Length : n);
		}

		public bool StartsWithSequence(byte[] sequence)
		{
			if (Remaining < sequence.Length)
				return false;
			for (int i = 0; i < sequence.Length; i++)
				if (_data[Offset + i] != sequence[i])
					return false;
			return true;
		}

		private void Need(int count)
		{
			if (Remaining < count)
				throw new EndOfStreamException($"{count} more bytes are needed, {Remaining} left.");
		}

		public byte ReadByte() { Need(1); return _data[Offset++]; }
		public ushort ReadUShort() { Need(2); var v = ReadShort(_data, Offset); Offset += 2; return v; }

		public uint ReadUInt32()
		{
			Need(4);
			uint v = 0;
			for (int i = 0; i < 4; i++)
				v = (v << 8) | _data[Offset++];
			return v;
		}

		public byte[] ReadBytes(int count)
		{
			Need(count);
			var b = new byte[count];
			Array.Copy(_data, Offset, b, 0, count);
			Offset += count;
			return b;
		}

		/// <summary>Reads up to the null octet; an absent field (no bytes left) reads as empty.</summary>
		public string ReadCString(Encoding encoding)
		{
			if (Remaining == 0)
				return string.Empty;
			int n = Array.IndexOf(_data, (byte)0, Offset, Remaining);
			if (n < 0)
				throw new EndOfStreamException("C-octet string has no terminating null.");
			var s = encoding.GetString(_data, Offset, n - Offset);
			Offset = n + 1;
			return s;
		}

		public void Dispose() { }
	}
}
