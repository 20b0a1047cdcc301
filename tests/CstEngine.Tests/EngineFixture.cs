using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CstServers;
using SeldaLix;
using SeldaLix.AppEngine;
using SeldaLix.ContinuousSpeedTest;
using Xunit;

namespace CstEngine.Tests
{
	/// <summary>
	/// The engine is one per process (CstAppEngine.Instance), so the tests that need it share it: created as the
	/// console start creates it, with every server setting pointed at the stand-ins on 127.0.0.1.
	/// </summary>
	public class EngineFixture : IDisposable
	{
		public readonly CcpCenterStub Center = new CcpCenterStub { RequestRawMeasurements = true };
		public readonly SubtCoordinatorsStub Coordinators = new SubtCoordinatorsStub();
		public readonly HttpSiteStub Site = new HttpSiteStub();
		public readonly ConsoleCstAppEngineUser User = new ConsoleCstAppEngineUser();
		public readonly CstAppEngine Engine;

		public EngineFixture()
		{
			CstAppEngine engine = null;
			User.Invoke(() => engine = new CstAppEngine(User, new Settings(ServerArgs(this), null)));
			Engine = engine;
		}

		/// <summary>
		/// the settings that send everything to the stand-ins
		/// </summary>
		public static string[] ServerArgs(EngineFixture f)
		{
			return new[]
			{
				"CenterHost", "127.0.0.1", "CenterPort", f.Center.Port.ToString(),
				"SubtCoordinatorsHost", "127.0.0.1", "SubtCoordinatorsPort", f.Coordinators.FirstPort.ToString(),
				"PingServers", "127.0.0.1",
				"HttpDownloadServers", $"http://127.0.0.1:{f.Site.Port}/download.bin",
				"HttpUploadServers", $"http://127.0.0.1:{f.Site.Port}/upload",
			};
		}

		/// <summary>
		/// starts the mode, waits (at most 20 s) for a stored measurement that passes, stops; returns the run's measurements
		/// </summary>
		public Measurement[] RunMode(CstAppEngine.TestModeId mode, Func<Measurement, bool> until, Action prepare = null, Action whileRunning = null)
		{
			var t0 = Engine.DateTimeNowUtc;
			User.Invoke(() =>
			{
				Engine.SelectedTestMode = Engine.TestModes.First(x => x.Id == mode);
				prepare?.Invoke();
				Engine.StartTests.Execute(null);
			});
			try
			{
				Assert.True(Engine.RunningTests);
				Assert.True(WaitFor(() => Measurements(t0).Any(until), 20), "no such measurement in mode " + mode);
				whileRunning?.Invoke();
				return Measurements(t0);
			}
			finally
			{
				User.Invoke(() => Engine.StopTests.Execute(null));
			}
		}

		public Measurement[] Measurements(DateTime sinceUtc)
		{
			return Engine.MeasurementsHistory.RamMeasurements.Where(x => x.MeasurementTimeUTC > sinceUtc).ToArray();
		}

		public static bool WaitFor(Func<bool> condition, double seconds)
		{
			var sw = Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.Elapsed.TotalSeconds > seconds) return false;
				Thread.Sleep(100);
			}
			return true;
		}

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// the console program, from this directory (the project reference copies it here)
		/// </summary>
		public static Process StartProgram(StringBuilder output, params string[] args)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeldaLix.ContinuousSpeedTest.exe");
			var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Path.GetTempPath(),
			});
			DataReceivedEventHandler append = (s, e) => { lock (output) output.AppendLine(e.Data); };
			p.OutputDataReceived += append;
			p.ErrorDataReceived += append;
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			return p;
		}

		public void Dispose()
		{
			Engine.Dispose();
			User.Dispose();
			Center.Dispose();
			Coordinators.Dispose();
			Site.Dispose();
		}
	}

	[CollectionDefinition("engine")]
	public class EngineCollection : ICollectionFixture<EngineFixture>
	{
	}
}
