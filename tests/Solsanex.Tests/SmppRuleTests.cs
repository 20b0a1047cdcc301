using System;
using System.Linq;
using Solsanex.SMPP;
using Solsanex.SMPP.Builders;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.PDU;
using Xunit;

namespace SeldaLix.Tests.Solsanex
{
	/// <summary>
	/// Rules under the SMPP job: GSM 03.38 tables, 7-bit packing, message splitting and PDU parsing.
	/// </summary>
	public class SmppRuleTests
	{
		[Fact]
		public void GsmEncodingUsesEscapeForExtensionAndNationalTables()
		{
			var gsm = new GSMEncoding();
			Assert.Equal(new byte[] { 0x41, 0x1B, 0x28, 0x1B, 0x65, 0x1B, 0x29, 0x00, 0x3F }, gsm.GetBytes("A{€}@ж"));
			Assert.Equal("A{€}@?", gsm.GetString(gsm.GetBytes("A{€}@ж")));
			var turkish = new TurkishCharsetMap();
			var tr = new GSMEncoding(turkish.CharacterSet, turkish.ExtensionSet);
			Assert.Equal(new byte[] { 0x0C, 0x1D, 0x07, 0x0B, 0x1B, 0x28 }, tr.GetBytes("ğşıĞ{"));
			Assert.Equal("ğşıĞ", tr.GetString(new byte[] { 0x0C, 0x1D, 0x07, 0x1B, 0x47 }));
		}

		[Fact]
		public void PackedEncodingPacksSeptetsAndPadsWithCarriageReturn()
		{
			var packed = new GSMPackedEncoding();
			var hello = new byte[] { 0xE8, 0x32, 0x9B, 0xFD, 0x46, 0x97, 0xD9, 0xEC, 0x37 };
			Assert.Equal(hello, packed.GetBytes("hellohello"));
			Assert.Equal("hellohello", packed.GetString(hello));
			// 7 septets leave 7 spare bits: CR fills them and is dropped on reading
			Assert.Equal(0x0D << 1, packed.GetBytes("1234567")[6] & 0xFE);
			Assert.Equal("1234567", packed.GetString(packed.GetBytes("1234567")));
			var shifted = new byte[hello.Length + 1];
			for (int i = 0; i < shifted.Length; i++)
				shifted[i] = (byte)((i < hello.Length ? hello[i] << 1 : 0) | (i > 0 ? hello[i - 1] >> 7 : 0));
			Assert.Equal(hello, GSMPackedEncoding.RemoveFiller(1, shifted).Take(hello.Length));
		}

		static SubmitSm[] Split(string text, DataCodings coding, EncodingMapper mapper = null)
			=> SMS.ForSubmit().From("1").To("2").Coding(coding).Text(text).Create(mapper ?? EncodingMapper.Default);

		[Fact]
		public void TextIsSplitBySeptetsOrOctetsWithConcatenationHeaders()
		{
			Assert.Single(Split(new string('a', 160), DataCodings.GSM7));
			var two = Split(new string('a', 161), DataCodings.GSM7);
			Assert.Equal(new[] { 153, 8 }, two.Select(p => p.UserData.ShortMessage.Length));
			Assert.All(two, p => Assert.Equal(2, p.UserData.Headers.Of<ConcatenatedShortMessages8bit>().Single().Total));
			Assert.Single(Split(new string('€', 80), DataCodings.GSM7));
			Assert.Equal(2, Split(new string('€', 81), DataCodings.GSM7).Length);
			Assert.Single(Split(new string('ж', 70), DataCodings.UCS2));
			Assert.Equal(new[] { 134, 8 }, Split(new string('ж', 71), DataCodings.UCS2).Select(p => p.UserData.ShortMessage.Length));
		}

		[Fact]
		public void PackedSegmentsAfterHeaderReadBackThroughTheWire()
		{
			var mapper = new EncodingMapper(EncodingMapper.Default);
			mapper.MapEncoding(DataCodings.Class1, new GSMPackedEncoding());
			var text = string.Concat(Enumerable.Range(0, 20).Select(i => "Segment " + i + ". "));
			var parts = Split(text, DataCodings.Class1, mapper);
			Assert.True(parts.Length > 1);
			var read = parts.Select(p => p.Serialize(mapper).Deserialize<SubmitSm>(mapper)).ToArray();
			Assert.Equal(text, string.Concat(read.Select(p => p.GetMessageText(mapper))));
			// a 16-bit concatenation header is 7 bytes (56 bits): the septets follow it with no fill bits
			var part16 = new SubmitSm { DataCoding = DataCodings.Class1, UserData = new UserData { ShortMessage = new GSMPackedEncoding().GetBytes("hellohello") } };
			part16.UserData.Headers.Add(new ConcatenatedShortMessage16bit(1, 2, 1));
			Assert.Equal("hellohello", part16.Serialize(mapper).Deserialize<SubmitSm>(mapper).GetMessageText(mapper));
		}

		[Fact]
		public void ReaderRejectsPduWhoseLengthDoesNotMatch()
		{
			var bytes = new EnquireLink { Header = { Sequence = 7 } }.Serialize(EncodingMapper.Default);
			Assert.Equal(CommandSet.EnquireLink, bytes.Deserialize<EnquireLink>(EncodingMapper.Default).Header.Command);
			var ex = Assert.Throws<SmppReaderException>(() => bytes.Take(12).Concat(bytes.Skip(12)).Concat(new byte[1]).ToArray().Deserialize<SmppPDU>(EncodingMapper.Default));
			Assert.Equal(CommandStatus.ESME_RINVCMDLEN, ex.Status);
			Assert.Equal(7u, ex.Sequence);
		}
	}
}
