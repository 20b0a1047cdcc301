// Stand-in for the SMPP library's GSM 03.38 encodings (unpacked and packed 7-bit, with the extension table),
// the national language tables of 3GPP TS 23.038 used here (Turkish, Spanish, Portuguese) and the data_coding -> Encoding map.
using System;
using System.Collections.Generic;
using System.Text;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Encodings
{
	public interface IGSMCharsetMap
	{
		char[] CharacterSet { get; }
		char[] ExtensionSet { get; }
	}

	/// <summary>Builds a national table from the default one with the listed code=character changes.</summary>
	public abstract class NationalCharsetMap : IGSMCharsetMap
	{
		public char[] CharacterSet { get; }
		public char[] ExtensionSet { get; }

		protected NationalCharsetMap(string characterChanges, string extensionSet)
		{
			CharacterSet = Apply(new BasicCharsetMap().CharacterSet, characterChanges);
			ExtensionSet = Apply(new char[127], extensionSet);
		}

		// pairs "XX=c" separated by spaces, XX hexadecimal
		private static char[] Apply(char[] table, string changes)
		{
			foreach (var pair in changes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				table[Convert.ToInt32(pair.Substring(0, 2), 16)] = pair[3];
			return table;
		}
	}

	public class TurkishCharsetMap : NationalCharsetMap
	{
		public TurkishCharsetMap() : base(
			"04=€ 07=ı 0B=Ğ 0C=ğ 1C=Ş 1D=ş 40=İ 60=ç",
			"0A=\f 14=^ 28={ 29=} 2F=\\ 3C=[ 3D=~ 3E=] 40=| 47=Ğ 49=İ 53=Ş 63=ç 65=€ 67=ğ 69=ı 73=ş") { }
	}

	/// <summary>Spanish has only a single shift table; its locking table is the default one.</summary>
	public class SpanishCharsetMap : NationalCharsetMap
	{
		public SpanishCharsetMap() : base("",
			"09=ç 0A=\f 14=^ 28={ 29=} 2F=\\ 3C=[ 3D=~ 3E=] 40=| 41=Á 49=Í 4F=Ó 55=Ú 61=á 65=€ 69=í 6F=ó 75=ú") { }
	}

	public class PortugueseCharsetMap : NationalCharsetMap
	{
		public PortugueseCharsetMap() : base(
			"04=ê 05=é 06=ú 07=í 08=ó 09=ç 0B=Ô 0C=ô 0E=Á 0F=á 12=ª 13=Ç 14=À 15=∞ 16=^ 17=\\ 18=€ 19=Ó 1A=| 1C=Â 1D=â 1E=Ê 1F=É 24=º 40=Í 5B=Ã 5C=Õ 5D=Ú 5E=Ü 60=~ 7B=ã 7C=õ 7D=` 7E=ü",
			"05=ê 09=ç 0A=\f 0B=Ô 0C=ô 0E=Á 0F=á 12=Φ 13=Γ 14=^ 15=Ω 16=Π 17=Ψ 18=Σ 19=Θ 1F=Ê 28={ 29=} 2F=\\ 3C=[ 3D=~ 3E=] 40=| 41=À 49=Í 4F=Ó 55=Ú 5B=Ã 5C=Õ 61=Â 65=€ 69=í 6F=ó 75=ú 7B=ã 7C=õ 7F=â") { }
	}

	/// <summary>GSM 03.38 default alphabet, one septet per octet; extension characters as ESC (0x1B) + code; unknown characters as '?'.</summary>
	public class GSMEncoding : Encoding
	{
		private const byte Escape = 0x1B;
		internal readonly char[] Charset;
		internal readonly char[] Extension;
		private readonly Dictionary<char, byte> _basic = new Dictionary<char, byte>();
		private readonly Dictionary<char, byte> _extended = new Dictionary<char, byte>();

		public GSMEncoding() : this(new BasicCharsetMap().CharacterSet, new BasicCharsetMap().ExtensionSet) { }

		public GSMEncoding(char[] charset, char[] extension)
		{
			Charset = charset;
			Extension = extension;
			for (int i = 0; i < charset.Length; i++)
				if (i != Escape && !_basic.ContainsKey(charset[i]))
					_basic[charset[i]] = (byte)i;
			for (int i = 0; i < extension.Length; i++)
				if (extension[i] != '\0' && !_basic.ContainsKey(extension[i]) && !_extended.ContainsKey(extension[i]))
					_extended[extension[i]] = (byte)i;
		}

		/// <summary>Septets of the text (ESC pairs for extension characters).</summary>
		internal List<byte> ToSeptets(char[] chars, int index, int count)
		{
			var septets = new List<byte>(count);
			for (int i = index; i < index + count; i++)
			{
				if (_basic.TryGetValue(chars[i], out var b))
					septets.Add(b);
				else if (_extended.TryGetValue(chars[i], out b))
				{
					septets.Add(Escape);
					septets.Add(b);
				}
				else
					septets.Add(_basic['?']);
			}
			return septets;
		}

		internal string FromSeptets(IList<byte> septets)
		{
			var sb = new StringBuilder(septets.Count);
			for (int i = 0; i < septets.Count; i++)
			{
				int b = septets[i] & 0x7F;
				if (b == Escape && i + 1 < septets.Count)
				{
					int e = septets[++i] & 0x7F;
					sb.Append(e < Extension.Length && Extension[e] != '\0' ? Extension[e] : Charset[e]);
				}
				else
					sb.Append(b == Escape ? ' ' : Charset[b]);
			}
			return sb.ToString();
		}

		/// <summary>Whether every character has a GSM code (in the default or the extension table).</summary>
		public bool IsEncodable(string text)
		{
			foreach (var c in text)
				if (!_basic.ContainsKey(c) && !_extended.ContainsKey(c))
					return false;
			return true;
		}

		public override int GetByteCount(char[] chars, int index, int count) => ToSeptets(chars, index, count).Count;

		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			var septets = ToSeptets(chars, charIndex, charCount);
			septets.CopyTo(bytes, byteIndex);
			return septets.Count;
		}

		public override int GetCharCount(byte[] bytes, int index, int count) => GetChars(bytes, index, count).Length;

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			var text = GetChars(bytes, byteIndex, byteCount);
			text.CopyTo(chars, charIndex);
			return text.Length;
		}

		public override char[] GetChars(byte[] bytes, int index, int count) => FromSeptets(new ArraySegment<byte>(bytes, index, count)).ToCharArray();

		public override string GetString(byte[] bytes, int index, int count) => FromSeptets(new ArraySegment<byte>(bytes, index, count));

		public override int GetMaxByteCount(int charCount) => charCount * 2;

		public override int GetMaxCharCount(int byteCount) => byteCount;
	}

	/// <summary>GSM 03.38 packed 7-bit (GSM 03.40 §9.2.3.24: septets packed LSB first); spare bits at the end are CR padding (GSM 03.38 §6.1.2.3.1).</summary>
	public class GSMPackedEncoding : GSMEncoding
	{
		private const byte CR = 0x0D;

		public GSMPackedEncoding() { }

		public GSMPackedEncoding(GSMEncoding encoding) : base(encoding.Charset, encoding.Extension) { }

		public GSMPackedEncoding(char[] charset, char[] extension) : base(charset, extension) { }

		/// <summary>Packs septets after <paramref name="filler"/> fill bits.</summary>
		internal static byte[] Pack(IList<byte> septets, int filler = 0)
		{
			int bits = filler + septets.Count * 7;
			var packed = new byte[(bits + 7) / 8];
			int spare = packed.Length * 8 - bits;
			// CR pads only where a reader (after removing the fill bits) would see one more septet
			for (int i = 0; i < septets.Count + (filler + spare >= 7 ? 1 : 0); i++)
			{
				int bit = filler + i * 7, pos = bit / 8, shift = bit % 8;
				if (pos >= packed.Length)
					break;
				byte septet = i < septets.Count ? septets[i] : CR;
				packed[pos] |= (byte)(septet << shift);
				if (shift > 1 && pos + 1 < packed.Length)
					packed[pos + 1] |= (byte)(septet >> (8 - shift));
			}
			return packed;
		}

		/// <summary>Septets of packed octets; a final CR is padding and is dropped.</summary>
		internal static List<byte> Unpack(byte[] bytes, int index, int count)
		{
			int total = count * 8 / 7;
			var septets = new List<byte>(total);
			for (int i = 0; i < total; i++)
			{
				int bit = i * 7, pos = index + bit / 8, shift = bit % 8;
				int v = bytes[pos] >> shift;
				if (shift > 1 && bit / 8 + 1 < count)
					v |= bytes[pos + 1] << (8 - shift);
				septets.Add((byte)(v & 0x7F));
			}
			if (total > 0 && septets[total - 1] == CR)
				septets.RemoveAt(total - 1);
			return septets;
		}

		/// <summary>Drops the fill bits that align packed text after a user data header.</summary>
		public static byte[] RemoveFiller(byte filler, byte[] bytes)
		{
			var result = new byte[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
				result[i] = (byte)((bytes[i] >> filler) | (i + 1 < bytes.Length ? bytes[i + 1] << (8 - filler) : 0));
			return result;
		}

		public override int GetByteCount(char[] chars, int index, int count) => Pack(ToSeptets(chars, index, count)).Length;

		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			var packed = Pack(ToSeptets(chars, charIndex, charCount));
			packed.CopyTo(bytes, byteIndex);
			return packed.Length;
		}

		public override char[] GetChars(byte[] bytes, int index, int count) => FromSeptets(Unpack(bytes, index, count)).ToCharArray();

		public override string GetString(byte[] bytes, int index, int count) => FromSeptets(Unpack(bytes, index, count));

		public override int GetMaxCharCount(int byteCount) => byteCount * 8 / 7;
	}

	public static class EncodingExtensions
	{
		/// <summary>Whether the bytes decode without invalid sequences in this encoding.</summary>
		public static bool CanBeDecoded(this Encoding encoding, byte[] bytes)
		{
			if (encoding is GSMPackedEncoding)
				return true;
			if (encoding is GSMEncoding)
				return Array.TrueForAll(bytes, b => b < 0x80);
			try
			{
				Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
				return true;
			}
			catch (DecoderFallbackException)
			{
				return false;
			}
		}
	}
}

namespace Solsanex.SMPP.Common
{
	/// <summary>Maps data_coding values to text encodings (per client, copied from <see cref="Default"/>).</summary>
	public class EncodingMapper
	{
		public static EncodingMapper Default { get; } = new EncodingMapper();

		private readonly Dictionary<DataCodings, Encoding> _map = new Dictionary<DataCodings, Encoding>();

		public Encoding AddressEncoding { get; set; } = Encoding.ASCII;

		public EncodingMapper()
		{
			var gsm = new GSMEncoding();
			var latin1 = Encoding.GetEncoding(28591);
			_map[DataCodings.GSM7] = gsm;
			_map[DataCodings.ASCII] = Encoding.ASCII;
			_map[DataCodings.Octets] = latin1;
			_map[DataCodings.Latin1] = latin1;
			_map[DataCodings.OctetUnspecified] = latin1;
			_map[DataCodings.UCS2] = Encoding.BigEndianUnicode;
			foreach (var c in new[] { DataCodings.Class0, DataCodings.Class1, DataCodings.Class2, DataCodings.Class3 })
				_map[c] = gsm;
		}

		public EncodingMapper(EncodingMapper source)
		{
			lock (source._map)
				foreach (var pair in source._map)
					_map[pair.Key] = pair.Value;
			AddressEncoding = source.AddressEncoding;
		}

		public void MapEncoding(DataCodings dataCoding, Encoding encoding)
		{
			lock (_map)
				_map[dataCoding] = encoding;
		}

		/// <summary>The mapped encoding; an unmapped value goes by its alphabet bits (2-3): UCS2, 8-bit or GSM.</summary>
		public Encoding GetMappedEncoding(DataCodings dataCoding)
		{
			lock (_map)
				if (_map.TryGetValue(dataCoding, out var encoding))
					return encoding;
			if (dataCoding == DataCodings.Cyrillic)
				return Encoding.GetEncoding(28595);
			if (dataCoding == DataCodings.LatinHebrew)
				return Encoding.GetEncoding(28598);
			switch ((byte)dataCoding & 0x0C)
			{
				case 0x08: return GetMappedEncoding(DataCodings.UCS2);
				case 0x04: return GetMappedEncoding(DataCodings.OctetUnspecified);
				default: return GetMappedEncoding(DataCodings.GSM7);
			}
		}

		/// <summary>The text of a message PDU (its receipt text for a delivery receipt).</summary>
		public string GetMessageText(SmppPDU pdu)
		{
			if (pdu is IReceipt r && r.Receipt != null)
				return r.Receipt.ToString();
			var bytes = pdu.GetMessageBytes();
			if (bytes == null)
				return string.Empty;
			var dataCoding = (pdu as IDataCoding)?.DataCoding ?? DataCodings.GSM7;
			return new EncodingDetector(this).GetEncoding(dataCoding, (pdu as IUserData)?.UserData?.Headers).Client.GetString(bytes);
		}
	}
}
