using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SeldaLix.AppEngine;

namespace SeldaLix.ContinuousSpeedTest
{
	/// <summary>
	/// Console host of the engine: one thread stands for the GUI thread (timers and invoked actions), messages
	/// go to the console, the save dialog answers with SaveFilePath.
	/// </summary>
	public class ConsoleCstAppEngineUser : ICstAppEngineUser, IDisposable
	{
		class GuiTimer { public TimeSpan Interval; public Action Action; public DateTime Due; }

		readonly Dictionary<string, object> _resources = new Dictionary<string, object>();
		readonly List<GuiTimer> _timers = new List<GuiTimer>();
		readonly Queue<Action> _invoked = new Queue<Action>();
		readonly Thread _guiThread;
		bool _disposing, _firewallConfigured;

		public ConsoleCstAppEngineUser()
		{
			_guiThread = new Thread(GuiThread) { Name = "gui thread", IsBackground = true };
			_guiThread.Start();
		}

		/// <summary>
		/// the answer of the next save dialogs; null cancels them
		/// </summary>
		public string SaveFilePath { get; set; }
		public List<string> Messages { get; } = new List<string>();

		void GuiThread()
		{
			while (!_disposing)
			{
				var actions = new List<Action>();
				lock (_invoked) while (_invoked.Count != 0) actions.Add(_invoked.Dequeue());
				var now = DateTime.UtcNow;
				lock (_timers)
					foreach (var t in _timers.Where(x => x.Due <= now))
					{
						t.Due = now + t.Interval;
						actions.Add(t.Action);
					}
				foreach (var a in actions)
				{
					try { a(); }
					catch (Exception exc) { Console.Error.WriteLine("error in GUI thread: " + exc); }
				}
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// runs the action on the GUI thread and waits for it
		/// </summary>
		public void Invoke(Action a)
		{
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				lock (_invoked) _invoked.Enqueue(() => { try { a(); } catch (Exception exc) { error = exc; } finally { done.Set(); } });
				done.Wait();
			}
			if (error != null) throw error;
		}

		public void AddStaticResource(string key, object value) { lock (_resources) _resources[key] = value; }
		public void CreateIdleGuiTimer(TimeSpan interval, Action action)
		{
			lock (_timers) _timers.Add(new GuiTimer { Interval = interval, Action = action, Due = DateTime.UtcNow + interval });
		}
		public void ShowMessageToUser(string message)
		{
			lock (Messages) Messages.Add(message);
			Console.WriteLine("message: " + message);
		}
		public bool ShowSaveFileDialog(string fileExtension, out string filePath, out Action completionAction)
		{
			filePath = SaveFilePath;
			var path = filePath;
			completionAction = () => Console.WriteLine("saved " + path);
			return filePath != null;
		}
		public string CsvDelimiter => ",";
		public CultureInfo CsvCultureInfo => CultureInfo.InvariantCulture;

		/// <summary>
		/// on Windows the firewall rule is added once; elsewhere nothing is changed
		/// </summary>
		public void ConfigureFirewallIfNotConfigured()
		{
			if (_firewallConfigured || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
			_firewallConfigured = true;
			CstAppEngine.Instance.OpenAccessInFirewall.Execute(null);
		}

		public void Dispose()
		{
			_disposing = true;
			_guiThread.Join();
		}
	}

	/// <summary>
	/// Starts the tests of the mode given (Mode 2..7, or csac / csas), prints the readouts every 3 s, and after
	/// Duration (else Enter or Ctrl+C) stops, exports the CSV files named by ExportCsv / ExportCompressedCsv and exits.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var settings = new Settings(args, "SeldaLix.ContinuousSpeedTest.cfg");
			using (var user = new ConsoleCstAppEngineUser())
			{
				CstAppEngine engine = null;
				user.Invoke(() => engine = new CstAppEngine(user, settings));
				if (engine.VisionChannel == null) return 1;
				engine.VisionChannel.AttentionLevel = Vision.AttentionLevel.lightPain;

				user.Invoke(() =>
				{
					if (int.TryParse(settings.GetValue(SettingsNames.Mode), out int modeId))
					{
						engine.SelectedTestMode = engine.TestModes.First(x => (int)x.Id == modeId);
						engine.CustomServerHost = settings.GetValue(SettingsNames.CustomServerHost);
						engine.CustomServerPort = settings.GetUInt16Value(SettingsNames.CustomServerPort) ?? engine.CustomServerPort;
						// the mode's recommended limits must not override the given ones
						if (MiscProcedures.TryParseBandwidthSetting(settings.GetValue(SettingsNames.DownloadLimit), out float rx)) engine.RxBandwidthLimitForAllTestsMbpsF = rx;
						if (MiscProcedures.TryParseBandwidthSetting(settings.GetValue(SettingsNames.UploadLimit), out float tx)) engine.TxBandwidthLimitForAllTestsMbpsF = tx;
					}
					if (!engine.RunningTests) engine.StartTests.Execute(null);
				});
				Console.WriteLine($"mode: {engine.SelectedTestMode.ShortText}; running: {engine.RunningTests}");

				var stop = new ManualResetEventSlim();
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				new Thread(() => { if (Console.In.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
				var duration = MiscProcedures.TryParseTimeSpanSetting(settings.GetValue(SettingsNames.Duration), out TimeSpan d) ? d : Timeout.InfiniteTimeSpan;
				var end = DateTime.UtcNow + duration;
				while (!stop.Wait(TimeSpan.FromSeconds(3)) && (duration == Timeout.InfiniteTimeSpan || DateTime.UtcNow < end))
				{
					var m = engine.LatestMeasurement;
					Console.WriteLine($"{DateTime.Now:HH:mm:ss} rx {m?.RxBandwidthString} tx {m?.TxBandwidthString} rtt {m?.BestRttString}"
						+ $" loss rx {m?.RxPacketLossString} tx {m?.TxPacketLossString} jitter rx {m?.Recent1sInstantRxJitterString} tx {m?.Recent1sInstantTxJitterString}"
						+ $" state {m?.StateString}; measurements {engine.MeasurementsHistory.MeasurementsCountInRam}, downtimes {engine.DowntimesTracker.DowntimesCount}"
						+ $", peers {engine.SubtEngineConnectedPeersCount}, public IP {engine.PublicIp}, NAT {engine.NatType}");
				}

				user.Invoke(() => engine.StopTests.Execute(null));
				foreach (var export in new[] { (SettingsNames.ExportCsv, engine.ExportMeasurements), (SettingsNames.ExportCompressedCsv, engine.ExportCompressedMeasurements) })
				{
					user.SaveFilePath = settings.GetValue(export.Item1);
					if (user.SaveFilePath != null) user.Invoke(() => export.Item2.Execute(null));
				}
				engine.Dispose();
			}
			return 0;
		}
	}
}
