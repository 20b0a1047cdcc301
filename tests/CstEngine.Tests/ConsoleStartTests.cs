using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CstEngine.Tests
{
	/// <summary>
	/// The console start in its own process (its own engine), beside the shared one.
	/// </summary>
	public class ConsoleStartTests
	{
		[Fact]
		public void Program_RunsTheModeForItsDuration_ThenStopsAndExportsPlainAndCompressedCsv()
		{
			var csv = Path.GetTempFileName();
			var compressedCsv = Path.GetTempFileName();
			var unusedPort = EngineFixture.FreePort().ToString();
			var output = new StringBuilder();
			var p = EngineFixture.StartProgram(output, "Mode", "5", "PingServers", "127.0.0.1", "CenterHost", "127.0.0.1", "CenterPort", unusedPort,
				"SubtCoordinatorsHost", "127.0.0.1", "SubtCoordinatorsPort", unusedPort, "Duration", "8s", "ExportCsv", csv, "ExportCompressedCsv", compressedCsv);
			try
			{
				Assert.True(p.WaitForExit(40000), "did not stop: " + output);
				Assert.Equal(0, p.ExitCode);
				Assert.Contains("mode: Ping-only non-stop; running: True", output.ToString());

				var lines = File.ReadAllLines(csv);
				Assert.StartsWith("Local time,Download (Rx) bandwidth (bps)", lines[0]);
				Assert.True(lines.Length >= 3, string.Join("\n", lines));
				Assert.StartsWith("The file is generated", lines.Last());
				Assert.All(lines.Skip(1).Take(lines.Length - 2), l => Assert.Equal(14, l.Split(',').Length));

				var compressed = File.ReadAllLines(compressedCsv);
				Assert.StartsWith("Local time from,Duration(s),State", compressed[0]);
				Assert.Contains(",up,", compressed[1]);
				Assert.Equal(15, compressed[1].Split(',').Length);
			}
			finally
			{
				if (!p.HasExited) p.Kill();
				File.Delete(csv);
				File.Delete(compressedCsv);
			}
		}
	}
}
