using System;
using System.IO;
using System.Linq;
using System.Net;
using SeldaLix;
using SeldaLix.AppEngine;
using SeldaLix.CCP;
using Xunit;

namespace CstEngine.Tests
{
	[Collection("engine")] // a measurement's state reads the engine's thresholds
	public class WireFormatTests
	{
		[Fact]
		public void CcpPackets_EncodeDecode()
		{
			var hash = Enumerable.Range(0, 32).Select(x => (byte)x).ToArray();
			var hello = CcpHelloRequestPacket.Decode(new CcpHelloRequestPacket
			{
				Timestamp64 = 12345, LicenseKeySha256 = hash, LicenseKeyWithSaltSha256 = hash.Reverse().ToArray(), InstanceId = Guid.NewGuid(),
				ProductType = CcpProductType.CST, SoftwareCompilationDateTimeUtc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
				EnvironmentInfo = new EnvironmentInfo { OsType = OsType.linux, OsVersionString = "v1", DeviceModelInfo = null, DeviceId = "d" },
			}.Encode());
			Assert.Equal(hash, hello.LicenseKeySha256);
			Assert.Equal(hash.Reverse(), hello.LicenseKeyWithSaltSha256);
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), hello.SoftwareCompilationDateTimeUtc);
			Assert.Equal(OsType.linux, hello.EnvironmentInfo.OsType);
			Assert.Null(hello.EnvironmentInfo.DeviceModelInfo);
			Assert.Equal("d", hello.EnvironmentInfo.DeviceId);

			var ep = new IPEndPoint(IPAddress.Parse("10.1.2.3"), 15401);
			var response = CcpHelloResponsePacket.Decode(new CcpHelloResponsePacket { RequestRawMeasurements = true, ResponseCode = CcpServerResponseCode.UseAnotherServer, RedirectToServerEP = ep }.Encode());
			Assert.True(response.RequestRawMeasurements);
			Assert.Equal(ep, response.RedirectToServerEP);
			Assert.Null(CcpHelloResponsePacket.Decode(new CcpHelloResponsePacket { ResponseCode = CcpServerResponseCode.OK_continueWithThisServer }.Encode()).RedirectToServerEP);

			Assert.Equal(ep, CcpByeRequestPacket.Decode(new CcpByeRequestPacket { RedirectToServerEP = ep }.Encode()).RedirectToServerEP);
			Assert.Null(CcpByeRequestPacket.Decode(new CcpByeRequestPacket().Encode()).RedirectToServerEP);

			// each response is its request with the response bit
			Assert.Equal((byte)PacketTypes.CcpPong, (byte)((byte)PacketTypes.CcpPing | (byte)PacketTypes.ResponseIndicatorBit));
			Assert.IsType<CcpPongPacket>(CcpPongPacket.Decode(new CcpPongPacket().Encode()));
			Assert.Equal((byte)PacketTypes.CcpRawMeasurementReportAck, new CcpRawMeasurementReportAckPacket().Encode()[0]);
		}

		[Fact]
		public void Measurement_EncodeDecode_KeepsThePresentValuesAndTheState()
		{
			var m = new Measurement
			{
				MeasurementTimeUTC = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc), RxBandwidth = 1000, TxBandwidth = 2000,
				RxPacketLoss = 0.25f, BestRttMs = 12.5f, Recent1sRfc3550TxJitter = 3,
			};
			var packet = new CcpRawMeasurementReportPacket { Measurement = m }.Encode();
			var d = CcpRawMeasurementReportPacket.Decode(packet).Measurement;
			Assert.Equal(m.MeasurementTimeUTC, d.MeasurementTimeUTC);
			Assert.Equal(new float?[] { 1000, 2000, 0.25f, null, 12.5f, null, null, null, 3 },
				new[] { d.RxBandwidth, d.TxBandwidth, d.RxPacketLoss, d.TxPacketLoss, d.BestRttMs, d.Recent1sInstantRxJitter, d.Recent1sRfc3550RxJitter, d.RxPacketLossAvgBurstLength, d.Recent1sRfc3550TxJitter });
			Assert.Equal(m.StateString, d.StateString);
			Assert.Throws<EndOfStreamException>(() => CcpRawMeasurementReportPacket.Decode(packet.Take(15).ToArray()));
		}
	}

	public class SettingsTests
	{
		[Fact]
		public void CommandLineOverCfgFile_FlagsAndTypedValues()
		{
			var cfg = Path.GetTempFileName();
			File.WriteAllLines(cfg, new[] { "# comment", "CenterHost=10.0.0.1", "CenterPort = 15402", "ShowAdvancedGui=no", "NoSuchName=1" });
			try
			{
				var s = new Settings(new[] { "/path/program.exe", "centerhost", "127.0.0.1", "MinimizedGui", "Mode", "5", "CustomServerPort", "99999" }, cfg);
				Assert.Equal("127.0.0.1", s.GetValue(SettingsNames.CenterHost));
				Assert.Equal((ushort)15402, s.GetUInt16Value(SettingsNames.CenterPort));
				Assert.Equal("", s.GetValue(SettingsNames.MinimizedGui));
				Assert.Equal("5", s.GetValue(SettingsNames.Mode));
				Assert.False(s.GetBooleanValue(SettingsNames.ShowAdvancedGui));
				Assert.Null(s.GetUInt16Value(SettingsNames.CustomServerPort));
				Assert.Null(s.GetValue(SettingsNames.UploadLimit));
			}
			finally { File.Delete(cfg); }
		}

		[Fact]
		public void SettingValueParsers()
		{
			Assert.True(MiscProcedures.TryParseBandwidthSetting("512kbps", out float mbps)); Assert.Equal(0.5f, mbps);
			Assert.True(MiscProcedures.TryParseBandwidthSetting("2,5M", out mbps)); Assert.Equal(2.5f, mbps);
			Assert.False(MiscProcedures.TryParseBandwidthSetting("fast", out mbps));
			Assert.True(MiscProcedures.TryParseTimeSpanSetting("500ms", out TimeSpan ts)); Assert.Equal(TimeSpan.FromMilliseconds(500), ts);
			Assert.True(MiscProcedures.TryParseTimeSpanSetting("2m", out ts)); Assert.Equal(TimeSpan.FromMinutes(2), ts);
			Assert.True(MiscProcedures.TryParseTimeSpanSetting("00:00:03", out ts)); Assert.Equal(TimeSpan.FromSeconds(3), ts);
			Assert.False(MiscProcedures.TryParseTimeSpanSetting(null, out ts));
			Assert.True(MiscProcedures.TryParsePercentSetting("5%", out float f)); Assert.Equal(0.05f, f, 5);
		}
	}

	/// <summary>
	/// Rules that read the engine's configuration (CstAppEngine.Instance).
	/// </summary>
	[Collection("engine")]
	public class EngineRulesTests
	{
		readonly EngineFixture _f;
		public EngineRulesTests(EngineFixture f) { _f = f; }

		static Measurement M(int second, float rx, float? rtt = 10, float? loss = 0) => new Measurement
		{
			MeasurementTime = new DateTime(2025, 1, 1, 0, 0, second), RxBandwidth = rx, TxBandwidth = 100, BestRttMs = rtt, RxPacketLoss = loss,
			TimeSinceLastReceivedPacket = TimeSpan.FromMilliseconds(100),
		};

		[Fact]
		public void Downtime_ByEachThreshold()
		{
			var c = _f.Engine.DowntimesTrackerConfiguration;
			var rtt = c.DowntimeThreshold_Rtt; var loss = c.DowntimeThreshold_PacketLoss;
			try
			{
				c.DowntimeThreshold_Rtt = TimeSpan.FromMilliseconds(100);
				c.DowntimeThreshold_PacketLoss = 0.1f;
				Assert.True(M(0, 1).IsUp);
				Assert.False(M(0, 1, rtt: 150).IsUp);
				Assert.True(M(0, 1, rtt: 150).IsUpDueToNoReceivedPackets);
				Assert.False(M(0, 1, loss: 0.2f).IsUp);
				var silent = M(0, 1); silent.TimeSinceLastReceivedPacket = c.DowntimeThreshold_NoReceivedPacketsTime + TimeSpan.FromSeconds(1);
				Assert.False(silent.IsUpDueToNoReceivedPackets);
				silent.TimeSinceLastReceivedPacket = null;
				Assert.False(silent.IsUp);
			}
			finally { c.DowntimeThreshold_Rtt = rtt; c.DowntimeThreshold_PacketLoss = loss; }
		}

		[Fact]
		public void CompressedMeasurements_MergeWithinTheSpreads_SplitOnStateOrSpread()
		{
			var cm = new CompressedMeasurements();
			cm.Input(M(0, 1000));
			cm.Input(M(3, 800));          // spread 0.2 <= 0.4: merged
			cm.Input(M(6, 1000, rtt: 5)); // RTT below 25 ms never splits
			cm.Input(M(7, 500));          // spread 0.5: new row
			cm.Input(M(8, 500, loss: 0.5f)); // loss 0 -> 50%: spread 1 > 0.6 above 1%: new row
			cm.Input(M(1, 500));          // older than the current row: dropped
			var rows = cm.CompressedMeasurementsForExport;
			Assert.Equal(3, rows.Length);
			Assert.Equal(new[] { 800f, 1000f }, new[] { rows[0].RxBandwidthFrom, rows[0].RxBandwidthTo });
			Assert.Equal(new float?[] { 5, 10 }, new[] { rows[0].BestRttMsFrom, rows[0].BestRttMsTo });
			Assert.Equal(TimeSpan.FromSeconds(6), rows[0].MeasurementTimeTo - rows[0].MeasurementTimeFrom);

			// rows of up to 5 s are folded into the row before once the next row starts
			var cm2 = new CompressedMeasurements();
			cm2.Input(M(0, 1000));
			cm2.Input(M(1, 100));
			cm2.Input(M(2, 1000, loss: 0.9f));
			Assert.Equal(2, cm2.CompressedMeasurementsForExport.Length);
			Assert.Equal(100, cm2.CompressedMeasurementsForExport[0].RxBandwidthFrom);
		}
	}
}
