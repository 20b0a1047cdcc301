using System.Linq;
using System.Net;
using System.Text;
using SeldaLix.AppEngine;
using Xunit;
using static SeldaLix.AppEngine.CstAppEngine;

namespace CstEngine.Tests
{
	/// <summary>
	/// One test per job, each through the engine as the console start joins it.
	/// </summary>
	[Collection("engine")]
	public class ModesTests
	{
		readonly EngineFixture _f;
		public ModesTests(EngineFixture f) { _f = f; }

		[Fact]
		public void Mode2_TcpUdpNonStop_MeasuresBothWaysWithLossAndRtt_AndTheNatTest()
		{
			var ms = _f.RunMode(TestModeId.TcpUdpUploadDownloadWithoutPauses,
				m => m.RxBandwidth > 0 && m.TxBandwidth > 0 && m.BestRttMs != null && m.RxPacketLoss != null && m.TxPacketLoss != null);
			var m2 = ms.Last();
			Assert.Equal(10 * 1024 * 1024, m2.TargetRxBandwidth);
			Assert.True(_f.Site.BytesSent > 0 && _f.Site.BytesReceived > 0);
			Assert.True(EngineFixture.WaitFor(() => _f.Engine.PublicIp != null, 5));
			Assert.Equal("127.0.0.1", _f.Engine.PublicIp);
		}

		[Fact]
		public void Mode3_DownloadOnly_MeasuresRxAndPing()
		{
			var ms = _f.RunMode(TestModeId.TcpDownloadWithoutPauses, m => m.RxBandwidth > 0 && m.BestRttMs != null);
			Assert.All(ms, m => Assert.Equal(0, m.TxBandwidth));
			Assert.All(ms, m => Assert.Null(m.RxPacketLoss));
		}

		[Fact]
		public void Mode5_PingOnly_MeasuresRttOnly()
		{
			var ms = _f.RunMode(TestModeId.PingOnlyWithoutPauses, m => m.BestRttMs != null && m.IsUp);
			Assert.All(ms, m => Assert.Equal(0, m.RxBandwidth));
			Assert.Null(ms.Last().TargetRxBandwidth);
		}

		[Fact]
		public void Mode6_ClientOfMode7Server_MeasuresBothWays_AndRecordsADowntimeWhenTheServerStops()
		{
			var port = EngineFixture.FreePort();
			var serverOutput = new StringBuilder();
			var server = EngineFixture.StartProgram(serverOutput, new[] { "Mode", "csas", "CustomServerPort", port.ToString() }.Concat(EngineFixture.ServerArgs(_f)).ToArray());
			try
			{
				int downtimesBefore = _f.Engine.DowntimesTracker.DowntimesCount;
				var ms = _f.RunMode(TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient,
					m => m.RxBandwidth > 100000 && m.TxBandwidth > 100000 && m.BestRttMs != null && m.RxPacketLoss != null && m.TxPacketLoss != null && m.IsUp,
					prepare: () =>
					{
						_f.Engine.CustomServerHost = "127.0.0.1";
						_f.Engine.CustomServerPort = (ushort)port;
						_f.Engine.RxBandwidthLimitForAllTestsMbpsInternal = 4;
						_f.Engine.TxBandwidthLimitForAllTestsMbpsInternal = 2;
					},
					whileRunning: () =>
					{
						server.Kill();
						Assert.True(EngineFixture.WaitFor(() => _f.Engine.DowntimesTracker.DowntimesCount > downtimesBefore, 15), "no downtime");
					});
				Assert.Contains(ms, m => !m.IsUp);
			}
			finally
			{
				if (!server.HasExited) server.Kill();
			}
		}

		[Fact]
		public void OpenAccessInFirewall_ReportsARuleCommandThatFails()
		{
			// there is no netsh here: the command fails, and says so
			_f.User.Invoke(() => _f.Engine.OpenAccessInFirewall.Execute(null));
			lock (_f.User.Messages)
				Assert.StartsWith("Failed to open access in Windows Firewall", _f.User.Messages.Last());
		}

		[Fact]
		public void Ccp_HelloPingAndRawMeasurementReportsReachTheCenter_ByeRedirects()
		{
			Assert.True(EngineFixture.WaitFor(() => _f.Center.PingsReceived > 0, 10), "no ping");
			var (clientEP, hello) = _f.Center.Hellos[0];
			Assert.Equal(SeldaLix.CCP.CcpProductType.CST, hello.ProductType);
			Assert.NotNull(hello.EnvironmentInfo.OsVersionString);

			if (_f.Center.RawMeasurements.Count == 0)
				_f.RunMode(TestModeId.PingOnlyWithoutPauses, m => true);
			Assert.True(EngineFixture.WaitFor(() => _f.Center.RawMeasurements.Count > 0, 5), "no raw measurement report");

			// server-initiated ping, then a bye that sends the client to another center
			_f.Center.SendPing(clientEP);
			Assert.True(EngineFixture.WaitFor(() => _f.Center.ResponsesReceived > 0, 3), "no pong");
			using (var center2 = new CstServers.CcpCenterStub())
			{
				_f.Center.SendBye(clientEP, new IPEndPoint(IPAddress.Loopback, center2.Port));
				Assert.True(EngineFixture.WaitFor(() => center2.Hellos.Count > 0, 5), "no hello after the redirect");
				center2.SendBye(center2.Hellos[0].Item1, new IPEndPoint(IPAddress.Loopback, _f.Center.Port)); // and back
				Assert.True(EngineFixture.WaitFor(() => _f.Center.Hellos.Count > 1, 5), "no hello after the second redirect");
			}
		}
	}
}
