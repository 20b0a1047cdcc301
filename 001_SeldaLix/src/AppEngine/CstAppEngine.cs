/*
 * Runs a network quality test engine as a single instance that the GUI binds to. It reads startup
 * settings, holds the selected test mode and the bandwidth limits, and starts or stops the testers
 * each mode needs: the SUBT engine, HTTP download and upload testers, a ping tester, a local HTTP
 * server and a one-off NAT test. A dedicated thread collects measurements and feeds the downtimes
 * tracker, the SUBT health check and the CCP client. GUI updates go through a queue that a 50 ms
 * GUI timer drains, and a 300 ms timer refreshes the summary figures. The constructor may start
 * tests by itself through the settings, and Dispose stops the thread before it releases the
 * testers.
 */
using System;
using System.Net;
using SeldaLix.CCP;
using SeldaLix.CommonWithoutDependencies;
using SeldaLix.HttpTests;
using SeldaLix.NatTest;
using SeldaLix.PingTests;
using SeldaLix.SUBT;
using System.Collections.Generic;
using System.Threading.Tasks;
using SeldaLix.Vision;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Input;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// The GUI-facing engine: every setter that changes what the screen shows raises
	/// RaisePropertyChanged for the property and for any derived property that depends on it.
	/// </summary>
	public class CstAppEngine : BaseNotify, IDisposable, IVisibleModule
	{
		/// <summary>
		/// When true, InitializeSubtTest leaves SubtEngineConfiguration as edited instead of
		/// loading the default coordinators, so the predefined coordinator and passive-server
		/// commands keep their values.
		/// </summary>
		private bool _developerMode;
		public bool DeveloperMode
		{
			get { return _developerMode; }
			set
			{
				_developerMode = value;
				RaisePropertyChanged(() => DeveloperMode);
			}
		}

		/// <summary>
		/// Set by ApplySettingsWhenStarted when the MinimizedGui setting is present with any value;
		/// in that case tests are started while the constructor is still running.
		/// </summary>
		public bool StartedWithMinimizedGui
		{
			get;
			set;
		}

		/// <summary>
		/// Set once by the constructor, which throws inside its own try block if an instance
		/// already exists; the static HandleGuiException reaches the engine through this field.
		/// </summary>
		static CstAppEngine _instance;
		public static CstAppEngine Instance { get { return _instance; } }

		/// <summary>
		/// Host-side services used throughout: GUI timers, message boxes, save dialogs, CSV
		/// delimiter and culture, firewall setup and static resources.
		/// </summary>
		internal ICstAppEngineUser User { get; private set; }

		/// <summary>
		/// Receives every measurement from the collection thread; its thresholds are filled in by
		/// ApplySettingsWhenStarted, which falls back to a value derived from the SUBT hello period
		/// when no threshold is set.
		/// </summary>
		public DowntimesTracker DowntimesTracker { get; private set; } = new DowntimesTracker();
		public DowntimesTrackerConfiguration DowntimesTrackerConfiguration { get; private set; } = new DowntimesTrackerConfiguration();
		/// <summary>
		/// Starts with RoleAsUser true; StartTests, InitializeDefaultSubtSettings and the two
		/// predefined commands rewrite its roles, sockets, ports and coordinators before the engine
		/// is created.
		/// </summary>
		public SubtEngineConfiguration SubtEngineConfiguration { get; private set; } = new SubtEngineConfiguration { RoleAsUser = true };

		/// <summary>
		/// Upper clamp for the download limit in Mbps; the backing field below starts at 10, which
		/// is also the value TcpUdp mode applies.
		/// </summary>
		public float RxBandwidthLimitForAllTestsMbps_Max = 1500;
		float _rxBandwidthLimitForAllTestsMbps = 10;
		/// <summary>
		/// Upload ceiling used outside the custom server modes only; in those modes
		/// TxBandwidthLimitForAllTestsMbps_Max2 raises the ceiling to 1500.
		/// </summary>
		public float TxBandwidthLimitForAllTestsMbps_Max = 100;
		float _txBandwidthLimitForAllTestsMbps = 2;

		/// <summary>
		/// Set by Dispose; the collection thread checks it on every pass of its 10 ms loop and
		/// returns, which lets Dispose join the thread.
		/// </summary>
		private bool _disposing;

		public readonly Settings Settings;

		public readonly Random Random = new Random();

		/// <summary>
		/// Wall-clock time taken once at construction; DateTimeNowUtc adds the monotonic stopwatch
		/// time to it, so timestamps keep advancing evenly even if the system clock is changed
		/// later.
		/// </summary>
		readonly DateTime _startTimeUtc = DateTime.UtcNow;
		public DateTime DateTimeNowUtc { get { return _startTimeUtc + _stopwatch.Elapsed; } }
		readonly Stopwatch _stopwatch = Stopwatch.StartNew();
		/// <summary>
		/// Low 32 bits of the elapsed ticks, used as a compact timestamp that wraps around.
		/// </summary>
		internal uint Time32 { get { return TimeTo32(_stopwatch.Elapsed); } }
		/// <summary>
		/// Keeps only the low 32 bits of the 100 ns tick count, so the value wraps every 2^32
		/// ticks, that is every 429.4967296 seconds (about 7 minutes 9 seconds); one second maps to
		/// 10,000,000.
		/// </summary>
		public static uint TimeTo32(TimeSpan ts)
		{
			return (uint)(ts.Ticks & 0xffffffff);
		}
		/// <summary>
		/// Elapsed ticks since construction from the same stopwatch; unlike Time32 it does not wrap
		/// in practice.
		/// </summary>
		public long Time64 { get { return _stopwatch.Elapsed.Ticks; } }
		public TimeSpan Time { get { return _stopwatch.Elapsed; } }
		public DateTime DateTimeNow { get { return DateTimeNowUtc.ToLocalTime(); } }

		readonly CcpClient _ccpClient;
		internal CcpClient CcpClient { get { return _ccpClient; } }

		/// <summary>
		/// True once the constructor has assigned the freeware label below; it is false only if
		/// construction failed before that line.
		/// </summary>
		public bool LicensedForCommercialUse { get { return LicensedToDisplayName != null; } }
		public string LicensedToDisplayName { get; private set; }

		/// <summary>
		/// Order matters: Settings must exist before VisionChannel, which takes it; the timers and
		/// the collection thread start before _ccpClient is assigned; ApplySettingsWhenStarted runs
		/// after the client exists because it can start tests, and the collection thread then reads
		/// _ccpClient. Exceptions are logged and shown to the user instead of rethrown, so a failed
		/// constructor leaves a partly initialized object behind.
		/// </summary>
		public CstAppEngine(ICstAppEngineUser user, Settings customSettings = null)
		{
			try
			{
				if (_instance != null) throw new InvalidOperationException();
				_instance = this;

				// Uses the caller's settings when given, otherwise settings built from the
				// command-line arguments and the named configuration file.
				Settings = customSettings ?? new Settings(Environment.GetCommandLineArgs(), "SeldaLix.ContinuousSpeedTest.cfg");
				VisionChannel = new VisionChannel1(true, Settings);
				LicensedToDisplayName = "[Freeware license]";
				// Bandwidth strings are formatted with the same culture as the CSV export.
				MiscProcedures.BandwidthToString_CultureInfo = user.CsvCultureInfo;

				User = user;
				User.AddStaticResource("CstApp", this);
				// The 50 ms timer drains _guiThreadQueue, so actions queued by the collection
				// thread and by the NAT test run on the GUI thread.
				user.CreateIdleGuiTimer(TimeSpan.FromMilliseconds(50), Timer_Tick_50ms);

				// Assigns the field rather than the property, so no mode-switch notifications or
				// recommended limits run here; index 0 is the TcpUdp non-stop mode, whose
				// recommended limits (tx 2, rx 10) match the field defaults.
				_selectedTestMode = TestModes[0];
				MainTestTabIsSelected = true;

				StartMeasurementsCollectionThread();
				// Every 300 ms GuiRefreshTimer_Tick takes a fresh measurement for the summary
				// figures and raises their change notifications.
				User.CreateIdleGuiTimer(TimeSpan.FromMilliseconds(300), GuiRefreshTimer_Tick);

				_ccpClient = new CcpClient(VisionChannel, new CcpClientConfiguration(CcpProductType.CST, Settings));

				// Runs last among the setup steps because it can call StartTests, which needs the
				// timers, the collection thread and the CCP client to exist.
				ApplySettingsWhenStarted();

				// Registers under the "cstae" name; Dispose unregisters the same name.
				VisionChannel.RegisterVisibleModule("cstae", this);
			}
			catch (Exception exc)
			{
				HandleException("gui", exc, "error when creating engine:");
				user.ShowMessageToUser("error when creating engine: " + exc);
			}
		}

		/// <summary>
		/// Applies the startup settings in a fixed order. The mode is chosen first because the
		/// limit setters clamp against mode-dependent minimums and maximums, and because the
		/// SelectedTestMode setter may write recommended limits that the configured limits then
		/// override. Unknown mode strings leave the default mode selected.
		/// </summary>
		void ApplySettingsWhenStarted()
		{
			var mode = Settings.GetValue(SettingsNames.Mode);
			if (!string.IsNullOrEmpty(mode))
			{
				switch (mode)
				{
					// Short and long spellings select the same client mode; a port that is not a
					// valid ushort makes ushort.Parse throw, and the constructor's catch reports
					// it.
					case "csac":
					case "custom-server-as-client":
						SelectedTestMode = TestModes.First(x => x.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient);
						// The host is stored as given; StartTests later resolves it as an IP
						// literal or through DNS.
						CustomServerHost = Settings.GetValue(SettingsNames.CustomServerHost);
						var clientPortString = Settings.GetValue(SettingsNames.CustomServerPort);
						if (!string.IsNullOrEmpty(clientPortString)) CustomServerPort = ushort.Parse(clientPortString);
						break;
					case "csas":
					case "custom-server-as-server":
						SelectedTestMode = TestModes.First(x => x.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer);
						var serverPortString = Settings.GetValue(SettingsNames.CustomServerPort);
						if (!string.IsNullOrEmpty(serverPortString)) CustomServerPort = ushort.Parse(serverPortString);
						// LocalIpAddresses returns the non-link-local IPv4 addresses joined by
						// ';', or an empty string if the lookup fails.
						Console.WriteLine("running as a server at " + LocalIpAddresses + " port " + CustomServerPort);
						break;
				}
			}

			// The raw string is kept so that the minimized-start branch below can tell whether an
			// upload limit was configured; a value that does not parse is ignored but still counts
			// as configured there.
			var uploadLimitString = Settings.GetValue(SettingsNames.UploadLimit);
			if (uploadLimitString != null && MiscProcedures.TryParseBandwidthSetting(uploadLimitString, out float uploadLimitMbps))
				TxBandwidthLimitForAllTestsMbpsInternal = uploadLimitMbps;

			var downloadLimitString = Settings.GetValue(SettingsNames.DownloadLimit);
			if (downloadLimitString != null && MiscProcedures.TryParseBandwidthSetting(downloadLimitString, out float downloadLimitMbps))
				RxBandwidthLimitForAllTestsMbpsInternal = downloadLimitMbps;

			// Without a valid setting, no-received-packets downtime is declared after the SUBT
			// hello request period plus one second; with a 2 s period, for example, the threshold
			// would be 3 s.
			if (MiscProcedures.TryParseTimeSpanSetting(Settings.GetValue(SettingsNames.DowntimeThreshold_NoReceivedPacketsTime), out TimeSpan noReceivedPacketsTime))
				DowntimesTrackerConfiguration.DowntimeThreshold_NoReceivedPacketsTime = noReceivedPacketsTime;
			else
				DowntimesTrackerConfiguration.DowntimeThreshold_NoReceivedPacketsTime = SubtEngineConfiguration.SendHelloRequestPeriod.Add(TimeSpan.FromMilliseconds(1000));

			if (MiscProcedures.TryParseTimeSpanSetting(Settings.GetValue(SettingsNames.DowntimeThreshold_Rtt), out TimeSpan rttThreshold))
				DowntimesTrackerConfiguration.DowntimeThreshold_Rtt = rttThreshold;

			if (MiscProcedures.TryParsePercentSetting(Settings.GetValue(SettingsNames.DowntimeThreshold_PacketLoss), out float packetLossThreshold))
				DowntimesTrackerConfiguration.DowntimeThreshold_PacketLoss = packetLossThreshold;

			// Jitter thresholds are read as time spans but stored as float milliseconds; a span of
			// 0.025 s is stored as 25.
			if (MiscProcedures.TryParseTimeSpanSetting(Settings.GetValue(SettingsNames.DowntimeThreshold_InstantJitter), out TimeSpan instantJitterThreshold))
				DowntimesTrackerConfiguration.DowntimeThreshold_InstantJitter = (float)instantJitterThreshold.TotalMilliseconds;

			if (MiscProcedures.TryParseTimeSpanSetting(Settings.GetValue(SettingsNames.DowntimeThreshold_Rfc3550Jitter), out TimeSpan rfc3550JitterThreshold))
				DowntimesTrackerConfiguration.DowntimeThreshold_Rfc3550Jitter = (float)rfc3550JitterThreshold.TotalMilliseconds;

			// Only the presence of the setting matters, not its value.
			StartedWithMinimizedGui = Settings.GetValue(SettingsNames.MinimizedGui) != null;
			if (StartedWithMinimizedGui)
			{
				// Minimized start defaults to 2 Mbps each way unless the settings named a limit;
				// both values still pass through the setters' clamps.
				if (downloadLimitString == null) RxBandwidthLimitForAllTestsMbpsInternal = 2;
				if (uploadLimitString == null) TxBandwidthLimitForAllTestsMbpsInternal = 2;
				// Starts the tests synchronously during construction.
				StartTests.Execute(null);
			}
		}

		/// <summary>
		/// StopTests runs first and disposes the SUBT engine and the testers through the Run*
		/// setters. _disposing is set and the thread joined before the final disposals, so no
		/// collection pass touches a tester while it is released. The null-conditional disposals at
		/// the end cover anything StopTests left set when it failed part way, since StopTests logs
		/// its exceptions instead of throwing.
		/// </summary>
		public void Dispose()
		{
			VisionChannel.UnregisterVisibleModule("cstae");
			StopTests.Execute(null);
			_ccpClient.Dispose();

			_disposing = true;
			_measurementsCollectionThread?.Join();

			SubtEngine?.Dispose();
			HttpDownloadTester?.Dispose();
			_httpUploadTester?.Dispose();
			_httpScanner?.Dispose();
			_pingTester?.Dispose();
		}

		/// <summary>
		/// Resolved lazily by a blocking DNS lookup on first use and cached for the lifetime of the
		/// engine; the first address returned is used. When SubtCoordinatorsHost is set, this and
		/// the three properties below all resolve that one host name.
		/// </summary>
		private IPAddress _mainServerAddress;
		private IPAddress MainServerAddress
		{
			get
			{
				if (_mainServerAddress == null)
				{
					var ipHostEntry = Dns.GetHostEntry(Settings.GetValue(SettingsNames.SubtCoordinatorsHost) ?? "coordinator1.example");
					_mainServerAddress = ipHostEntry.AddressList[0];
				}
				return _mainServerAddress;
			}
		}

		private IPAddress _server2Address;
		private IPAddress Server2Address
		{
			get
			{
				if (_server2Address == null)
				{
					var ipHostEntry = Dns.GetHostEntry(Settings.GetValue(SettingsNames.SubtCoordinatorsHost) ?? "coordinator2.example");
					_server2Address = ipHostEntry.AddressList[0];
				}
				return _server2Address;
			}
		}

		private IPAddress _server3Address;
		private IPAddress Server3Address
		{
			get
			{
				if (_server3Address == null)
				{
					var ipHostEntry = Dns.GetHostEntry(Settings.GetValue(SettingsNames.SubtCoordinatorsHost) ?? "coordinator3.example");
					_server3Address = ipHostEntry.AddressList[0];
				}
				return _server3Address;
			}
		}

		private IPAddress _server4Address;
		private IPAddress Server4Address
		{
			get
			{
				if (_server4Address == null)
				{
					var ipHostEntry = Dns.GetHostEntry(Settings.GetValue(SettingsNames.SubtCoordinatorsHost) ?? "coordinator4.example");
					_server4Address = ipHostEntry.AddressList[0];
				}
				return _server4Address;
			}
		}

		/// <summary>
		/// The base port for coordinator endpoints; the random offsets added to it range from 0 to
		/// 7.
		/// </summary>
		private ushort CoordinatorsPort => Settings.GetUInt16Value(SettingsNames.SubtCoordinatorsPort) ?? 10000;

		/// <summary>
		/// Loads the public-coordinator setup: this instance as a plain user with one socket and a
		/// system-chosen local UDP port. It is called by StartTests for the TcpUdp mode and by
		/// InitializeSubtTest unless developer mode or a custom server mode is active. Reading the
		/// four address properties may block on DNS the first time.
		/// </summary>
		private void InitializeDefaultSubtSettings()
		{
			IPAddress address = MainServerAddress;
			IPAddress address2 = Server2Address;
			IPAddress address3 = Server3Address;
			IPAddress address4 = Server4Address;

			// Each coordinator gets a random port from 10000 to 10007 (Random.Next(8) yields
			// 0..7; the base is the SubtCoordinatorsPort setting when given), which spreads
			// clients across eight ports per server.
			SubtEngineConfiguration.Coordinators = new IPEndPoint[] {
				new IPEndPoint(address, CoordinatorsPort + Random.Next(8)),
				new IPEndPoint(address2, CoordinatorsPort + Random.Next(8)),
				new IPEndPoint(address3, CoordinatorsPort + Random.Next(8)),
				new IPEndPoint(address4, CoordinatorsPort + Random.Next(8))
			};
			// Null lets the system choose the local UDP port.
			SubtEngineConfiguration.LocalUdpPortRangeStart = null;

			// Goes through the wrapper property so the checkbox bound to it is notified; the
			// RoleAsSharedPassive and RoleAsCoordinator fields are set directly.
			SubtEngineConfigurationRoleAsUser = true; //display in gui = checkbox
			SubtEngineConfiguration.RoleAsSharedPassive = false; //actual value
			SubtEngineConfiguration.RoleAsCoordinator = false;

			// A single socket, as opposed to the eight used by the predefined server commands.
			SubtEngineConfiguration.SocketsCount = 1;

			// One notification for the whole configuration object refreshes every binding to its
			// members.
			RaisePropertyChanged(() => SubtEngineConfiguration);
		}

		/// <summary>
		/// Each read builds a new command that turns this instance into a coordinator with no
		/// upstream coordinators, eight sockets from local UDP port 10000, and then starts the SUBT
		/// engine. The values survive InitializeSubtTest only with DeveloperMode on or a custom
		/// server mode selected; otherwise InitializeDefaultSubtSettings replaces them.
		/// </summary>
		public DelegateCommand PredefinedAsvCoordinator
		{
			get
			{
				return new DelegateCommand(() =>
				{
					SubtEngineConfiguration.Coordinators = new IPEndPoint[0];

					SubtEngineConfiguration.SocketsCount = 8;
					SubtEngineConfigurationRoleAsUser = false; //display in gui = checkbox
					SubtEngineConfiguration.RoleAsSharedPassive = true; //actual value
					SubtEngineConfiguration.RoleAsCoordinator = true;
					SubtEngineConfiguration.LocalUdpPortRangeStart = 10000;

					RaisePropertyChanged(() => SubtEngineConfiguration);

					InitializeSubtTest.Execute(null);
				});
			}
		}

		/// <summary>
		/// Like the coordinator preset, but it lists the main server on the eight consecutive ports
		/// 10000 to 10007 as coordinators; the same DeveloperMode condition decides whether these
		/// values survive InitializeSubtTest.
		/// </summary>
		public DelegateCommand PredefinedAsvPassiveServer => new DelegateCommand(() =>
		{
			SubtEngineConfiguration.Coordinators = new[]
			{
				new IPEndPoint(MainServerAddress, 10000),
				new IPEndPoint(MainServerAddress, 10001),
				new IPEndPoint(MainServerAddress, 10002),
				new IPEndPoint(MainServerAddress, 10003),
				new IPEndPoint(MainServerAddress, 10004),
				new IPEndPoint(MainServerAddress, 10005),
				new IPEndPoint(MainServerAddress, 10006),
				new IPEndPoint(MainServerAddress, 10007),
			};

			SubtEngineConfiguration.SocketsCount = 8;
			SubtEngineConfiguration.LocalUdpPortRangeStart = 10000;
			SubtEngineConfigurationRoleAsUser = false; //display in gui = checkbox
			SubtEngineConfiguration.RoleAsSharedPassive = true; //actual value
			SubtEngineConfiguration.RoleAsCoordinator = true;

			RaisePropertyChanged(() => SubtEngineConfiguration);

			InitializeSubtTest.Execute(null);
		});

		/// <summary>
		/// Wraps RoleAsUser so that changing it raises a notification the bare configuration field
		/// cannot raise.
		/// </summary>
		public bool SubtEngineConfigurationRoleAsUser
		{
			get { return SubtEngineConfiguration.RoleAsUser; }
			set
			{
				SubtEngineConfiguration.RoleAsUser = value;
				RaisePropertyChanged(() => SubtEngineConfigurationRoleAsUser);
			}
		}

		/// <summary>
		/// Null when no SUBT engine is running, which the GUI can show as empty.
		/// </summary>
		public int? SubtEngineConnectedPeersCount { get { return SubtEngine?.ConnectedPeersCount; } }

		public SubtEngine SubtEngine { get; set; }

		/// <summary>
		/// Each read builds a command that refuses to run while an engine exists. It prepares the
		/// configuration (defaults unless developer or custom mode), asks the host to configure the
		/// firewall, sets the minimum peer compilation time when acting as a user, and creates the
		/// engine. Failures are logged and also shown in a message box.
		/// </summary>
		public DelegateCommand InitializeSubtTest
		{
			get
			{
				return new DelegateCommand(() =>
				{
					try
					{
						if (SubtEngine != null) throw new InvalidOperationException("already started");

						if (!DeveloperMode && !SelectedTestMode_CustomServers)
						{
							InitializeDefaultSubtSettings();
						}

						User.ConfigureFirewallIfNotConfigured();

							if(SubtEngineConfiguration.RoleAsUser)
								MiscProcedures.MinPeerCompilationDateTimeUtcExclusive = new DateTime(2020, 09, 05);

							//start!
							SubtEngine = new SubtEngine();

						// StartedSubtTest is derived from SubtEngine, so it needs its own
						// notification after the engine is created.
						RaisePropertyChanged(() => StartedSubtTest);
					}
					catch (Exception exc)
					{
						HandleGuiException(exc, true);
					}
				});
			}
		}

		public bool StartedSubtTest { get { return SubtEngine != null; } }

		/// <summary>
		/// Throws when no engine exists; the exception is not caught inside the command.
		/// </summary>
		public DelegateCommand ReInitializeSubtTest
		{
			get
			{
				return new DelegateCommand(() =>
				{
					if (SubtEngine == null) throw new InvalidOperationException();
					SubtEngine.ReinitializeByGui();
				});
			}
		}

		/// <summary>
		/// Set by every GUI-facing limit setter (the F, Mbps string and kbps string forms). Once
		/// either flag is set, SelectedTestMode stops applying recommended limits. Settings and
		/// mode switches write through the Internal setters, which leave the flags alone.
		/// </summary>
		private bool _rxBandwidthLimitForAllTestsMbpsChangedByGui, _txBandwidthLimitForAllTestsMbpsChangedByGui; //to not change it when switch modes

		/// <summary>
		/// Disposes and clears the engine; it does nothing harmful when none is running, so
		/// StopTests and Dispose call it unconditionally.
		/// </summary>
		public DelegateCommand DeInitializeSubtTest
		{
			get
			{
				return new DelegateCommand(() =>
				{
					SubtEngine?.Dispose();
					SubtEngine = null;
					RaisePropertyChanged(() => StartedSubtTest);
				});
			}
		}

		/// <summary>
		/// Share of the limits reserved for SUBT traffic: half of the smaller of the two limits,
		/// capped at 0.3 Mbps, and zero outside SUBT modes. With rx 10 and tx 2 the half is 1,
		/// which is capped to 0.3; with tx at its 0.2 minimum the share is 0.1.
		/// </summary>
		public float TargetSubtBandwidthMbps
		{
			get
			{
				if (!SelectedTestMode_Subt) return 0;

				float half = Math.Min(_rxBandwidthLimitForAllTestsMbps, _txBandwidthLimitForAllTestsMbps) * 0.5f;
				if (half > 0.3f) half = 0.3f;
				return half;
			}
		}

		/// <summary>
		/// Custom server modes allow 0.01953125 Mbps; the other modes allow 0.2 Mbps at the least.
		/// </summary>
		private float RxBandwidthLimitForAllTestsMbps_Min
		{
			get
			{
				if (SelectedTestMode_CustomServers) //suppose LAN
					return 0.01953125f; // == 20 kbps

				return 0.2f;
			}
		}

		/// <summary>
		/// GUI entry point; it marks the download limit as user-chosen before applying the clamped
		/// value.
		/// </summary>
		public float RxBandwidthLimitForAllTestsMbpsF
		{
			get { return RxBandwidthLimitForAllTestsMbpsInternal; }
			set
			{
				_rxBandwidthLimitForAllTestsMbpsChangedByGui = true;
				RxBandwidthLimitForAllTestsMbpsInternal = value;
			}
		}

		/// <summary>
		/// Converts Mbps with 1024 × 1024 per mega, so 10 Mbps becomes 10,485,760.
		/// </summary>
		internal float RxBandwidthLimitForAllTests { get { return RxBandwidthLimitForAllTestsMbpsInternal * 1024 * 1024; } }
		/// <summary>
		/// Clamps against the current mode's minimum and the fixed maximum, so 0.1 in a public mode
		/// becomes 0.2 and 2000 becomes 1500. It then resets the download tester's buffered count
		/// and notifies all three bound views of the value.
		/// </summary>
		public float RxBandwidthLimitForAllTestsMbpsInternal
		{
			get { return _rxBandwidthLimitForAllTestsMbps; }
			set
			{
				//apply min max
				if (value < RxBandwidthLimitForAllTestsMbps_Min) value = RxBandwidthLimitForAllTestsMbps_Min;
				else if (value > RxBandwidthLimitForAllTestsMbps_Max) value = RxBandwidthLimitForAllTestsMbps_Max;

				_rxBandwidthLimitForAllTestsMbps = value;
				HttpDownloadTester?.ResetBufferedBitsCount();

				RaisePropertyChanged(() => RxBandwidthLimitForAllTestsMbpsString);
				RaisePropertyChanged(() => RxBandwidthLimitForAllTestsKbpsString);
				RaisePropertyChanged(() => RxBandwidthLimitForAllTestsMbpsF);
			}
		}
		/// <summary>
		/// Unparseable text is ignored and leaves the limit unchanged; parsed text counts as a GUI
		/// change.
		/// </summary>
		public string RxBandwidthLimitForAllTestsMbpsString
		{
			get { return MiscProcedures.ToString(RxBandwidthLimitForAllTestsMbpsInternal); }
			set
			{
				if (MiscProcedures.TryParse(value, out double result))
				{
					_rxBandwidthLimitForAllTestsMbpsChangedByGui = true;
					RxBandwidthLimitForAllTestsMbpsInternal = (float)result;
				}
			}
		}
		/// <summary>
		/// The kbps view uses 1024 kbps per Mbps: 10 Mbps displays as 10240, and entering 512
		/// stores 0.5 Mbps.
		/// </summary>
		public string RxBandwidthLimitForAllTestsKbpsString
		{
			get { return MiscProcedures.ToString(RxBandwidthLimitForAllTestsMbpsInternal * 1024); }
			set
			{
				double result;
				if (MiscProcedures.TryParse(value, out result))
				{
					_rxBandwidthLimitForAllTestsMbpsChangedByGui = true;
					RxBandwidthLimitForAllTestsMbpsInternal = (float)result / 1024f;
				}
			}
		}
		/// <summary>
		/// The TCP testers get the overall limit minus the SUBT share, so rx 10 in TcpUdp mode
		/// gives 9.7, while non-SUBT modes get the whole limit.
		/// </summary>
		public float RxBandwidthLimitForTcpTestsMbps
		{
			get
			{
				return _rxBandwidthLimitForAllTestsMbps - TargetSubtBandwidthMbps;
			}
		}
		public float RxBandwidthLimitForTcpTests { get { return RxBandwidthLimitForTcpTestsMbps * 1024 * 1024; } }

		/// <summary>
		/// Custom server modes lift the upload ceiling to 1500 Mbps; public modes keep
		/// TxBandwidthLimitForAllTestsMbps_Max.
		/// </summary>
		private float TxBandwidthLimitForAllTestsMbps_Max2
		{
			get
			{
				if (SelectedTestMode_CustomServers) //suppose LAN, dont limit
					return 1500;
				else
					return TxBandwidthLimitForAllTestsMbps_Max;
			}
		}
		private float TxBandwidthLimitForAllTestsMbps_Min
		{
			get
			{
				if (SelectedTestMode_CustomServers) //suppose LAN
					return 0.01953125f; // == 20 kbps

				return 0.2f;
			}
		}
		internal float TxBandwidthLimitForAllTests { get { return TxBandwidthLimitForAllTestsMbpsInternal * 1024 * 1024; } }
		/// <summary>
		/// Same clamping as the download side, with a mode-dependent ceiling: 150 Mbps stays 150 in
		/// a custom server mode but becomes 100 in a public mode.
		/// </summary>
		public float TxBandwidthLimitForAllTestsMbpsInternal
		{
			get { return _txBandwidthLimitForAllTestsMbps; }
			set
			{
				//apply min max
				if (value < TxBandwidthLimitForAllTestsMbps_Min) value = TxBandwidthLimitForAllTestsMbps_Min;
				else if (value > TxBandwidthLimitForAllTestsMbps_Max2) value = TxBandwidthLimitForAllTestsMbps_Max2;

				_txBandwidthLimitForAllTestsMbps = value;
				HttpUploadTester?.ResetBufferedBitsCount();

				RaisePropertyChanged(() => TxBandwidthLimitForAllTestsMbpsString);
				RaisePropertyChanged(() => TxBandwidthLimitForAllTestsMbpsF);
			}
		}
		/// <summary>
		/// GUI entry point; it marks the upload limit as user-chosen before applying the clamped
		/// value.
		/// </summary>
		public float TxBandwidthLimitForAllTestsMbpsF
		{
			get { return TxBandwidthLimitForAllTestsMbpsInternal; }
			set
			{
				_txBandwidthLimitForAllTestsMbpsChangedByGui = true;
				TxBandwidthLimitForAllTestsMbpsInternal = value;
			}
		}
		public string TxBandwidthLimitForAllTestsMbpsString
		{
			get { return MiscProcedures.ToString(TxBandwidthLimitForAllTestsMbpsInternal); }
			set
			{
				double result;
				if (MiscProcedures.TryParse(value, out result))
				{
					_txBandwidthLimitForAllTestsMbpsChangedByGui = true;
					TxBandwidthLimitForAllTestsMbpsInternal = (float)result;
				}
			}
		}
		/// <summary>
		/// Uses 1024 kbps per Mbps: entering 2048 stores 2 Mbps, which a public mode then keeps as
		/// it is within range.
		/// </summary>
		public string TxBandwidthLimitForAllTestsKbpsString
		{
			get { return MiscProcedures.ToString(TxBandwidthLimitForAllTestsMbpsInternal * 1024); }
			set
			{
				double result;
				if (MiscProcedures.TryParse(value, out result))
				{
					_txBandwidthLimitForAllTestsMbpsChangedByGui = true;
					TxBandwidthLimitForAllTestsMbpsInternal = (float)result / 1024f;
				}
			}
		}
		/// <summary>
		/// With the default tx of 2 in TcpUdp mode, TCP uploads get 2 − 0.3 = 1.7 Mbps.
		/// </summary>
		public float TxBandwidthLimitForTcpTestsMbps
		{
			get { return _txBandwidthLimitForAllTestsMbps - TargetSubtBandwidthMbps; }
		}
		public float TxBandwidthLimitForTcpTests { get { return TxBandwidthLimitForTcpTestsMbps * 1024 * 1024; } }

		const string BandwidthUnit_Mbps = "Mbps";
		const string BandwidthUnit_Kbps = "kbps";
		/// <summary>
		/// The unit choices offered in the GUI; a new array is built on each read.
		/// </summary>
		public string[] BandwidthUnits { get { return new[] { BandwidthUnit_Mbps, BandwidthUnit_Kbps }; } }
		public bool RxBandwidthLimitForAllTests_Unit_Mbps { get { return _rxBandwidthLimitForAllTests_Unit == BandwidthUnit_Mbps; } }
		public bool RxBandwidthLimitForAllTests_Unit_Kbps { get { return _rxBandwidthLimitForAllTests_Unit == BandwidthUnit_Kbps; } }
		/// <summary>
		/// Writing this public field directly skips the notifications that the property setter
		/// below raises for the unit flags.
		/// </summary>
		public string _rxBandwidthLimitForAllTests_Unit = BandwidthUnit_Mbps;
		public string RxBandwidthLimitForAllTests_Unit
		{
			get { return _rxBandwidthLimitForAllTests_Unit; }
			set
			{
				_rxBandwidthLimitForAllTests_Unit = value;
				RaisePropertyChanged(() => RxBandwidthLimitForAllTests_Unit);
				RaisePropertyChanged(() => RxBandwidthLimitForAllTests_Unit_Mbps);
				RaisePropertyChanged(() => RxBandwidthLimitForAllTests_Unit_Kbps);
			}
		}

		public bool TxBandwidthLimitForAllTests_Unit_Mbps { get { return _txBandwidthLimitForAllTests_Unit == BandwidthUnit_Mbps; } }
		public bool TxBandwidthLimitForAllTests_Unit_Kbps { get { return _txBandwidthLimitForAllTests_Unit == BandwidthUnit_Kbps; } }
		/// <summary>
		/// Writing this public field directly skips the notifications that the property setter
		/// below raises for the unit flags.
		/// </summary>
		public string _txBandwidthLimitForAllTests_Unit = BandwidthUnit_Mbps;
		public string TxBandwidthLimitForAllTests_Unit
		{
			get { return _txBandwidthLimitForAllTests_Unit; }
			set
			{
				_txBandwidthLimitForAllTests_Unit = value;
				RaisePropertyChanged(() => TxBandwidthLimitForAllTests_Unit);
				RaisePropertyChanged(() => TxBandwidthLimitForAllTests_Unit_Mbps);
				RaisePropertyChanged(() => TxBandwidthLimitForAllTests_Unit_Kbps);
			}
		}

		Thread _measurementsCollectionThread;
		/// <summary>
		/// A new Thread is a foreground thread by default, so it keeps the process running until
		/// Dispose sets _disposing and joins it.
		/// </summary>
		void StartMeasurementsCollectionThread()
		{
			_measurementsCollectionThread = new Thread(MeasurementsCollectionThread);
			_measurementsCollectionThread.Name = "measurements collection thread";
			_measurementsCollectionThread.Start();
		}

		/// <summary>
		/// Polls about every 10 ms. It skips the pauses mode, which takes its own measurements, and
		/// it idles while no tester is active; the HTTP testers and server count only while not
		/// disposing. Each new measurement goes to the SUBT health check, the downtimes tracker
		/// and, on request, the CCP client, and then the GUI-side work is queued. An exception is
		/// logged and the loop goes on with the next pass.
		/// </summary>
		void MeasurementsCollectionThread()
		{
			while (!_disposing)
			{
				if (_selectedTestMode.Id != TestModeId.TcpUploadDownloadWithPauses)
				{
					if ((SubtEngine != null)
						|| ((HttpDownloadTester != null) && !HttpDownloadTester.Disposing)
						|| ((HttpUploadTester != null) && !HttpUploadTester.Disposing)
						|| ((HttpServer != null) && !HttpServer.Disposing)
						|| (PingTester != null))
					{
						try
						{
							// Returns null when no new record is due, so most passes do nothing
							// beyond this call.
							var measurement = MeasurementsHistory.MeasureIfNeeded();
							if (measurement != null)
							{
								// This feeds the internal LatestMeasurement; the summary strings
								// read _latestMeasurement, which the 300 ms timer sets separately.
								LatestMeasurement = measurement;

								SubtEngine?.IsHealthyForU2uSymbiosis_Update(measurement);
								DowntimesTracker.OnMeasured(measurement);
								// The raw measurement is sent only when the CCP server has asked
								// for it; the send is not awaited, so the loop does not wait for
								// it.
								if (_ccpClient.ServerRequestsRawMeasurements == true) _ccpClient.SendRawMeasurementAsync(measurement);

								// The list notifications and the compressed-measurements input are
								// queued for the GUI thread, where the refresh timer and
								// ClearMeasurements also use _compressedMeasurements.
								BeginInvokeInGuiThread(() =>
								{
									RaisePropertyChanged(() => DisplayedMeasurements);
									RaisePropertyChanged(() => MeasurementsCountInRamString);

									_compressedMeasurements.Input(measurement);
								});
							}
						}
						catch (Exception exc)
						{
							HandleException("meas", exc);
						}
					}
				}

				// The sleep bounds polling to about a hundred passes a second; MeasureIfNeeded
				// decides the actual recording rate.
				Thread.Sleep(10);
			}
		}

		internal Measurement LatestMeasurement { get; private set; }

		Measurement _latestMeasurement;
		/// <summary>
		/// Shows "N/A" while no tests run and null until the refresh timer has taken its first
		/// measurement.
		/// </summary>
		public string RecentRxBandwidthString
		{
			get
			{
				if (!RunningTests) return "N/A";

				var measurement = _latestMeasurement;
				if (measurement == null) return null;
				return MiscProcedures.BandwidthToString(measurement.RxBandwidth, null);
			}
		}
		public string RecentTxBandwidthString
		{
			get
			{
				if (!RunningTests) return "N/A";

				var measurement = _latestMeasurement;
				if (measurement == null) return null;
				return MiscProcedures.BandwidthToString(measurement.TxBandwidth, null);
			}
		}

		/// <summary>
		/// Shows "N/A" while stopped; otherwise it shows the best RTT text of the latest timer
		/// measurement, or null before the first one.
		/// </summary>
		public string RecentRttString
		{
			get
			{
				if (!RunningTests) return "N/A";
				else return _latestMeasurement?.BestRttString;
			}
		}

		public string Recent1sInstantRxJitterString
		{
			get { return _latestMeasurement?.Recent1sInstantRxJitterString; }
		}

		public string Recent1sRfc3550RxJitterString
		{
			get { return _latestMeasurement?.Recent1sRfc3550RxJitterString; }
		}

		public string Recent1sInstantTxJitterString
		{
			get { return _latestMeasurement?.Recent1sInstantTxJitterString; }
		}

		public string Recent1sRfc3550TxJitterString
		{
			get { return _latestMeasurement?.Recent1sRfc3550TxJitterString; }
		}

		public string RxPacketLossString
		{
			get { return _latestMeasurement?.RxPacketLossString; }
		}

		public string RxPacketLossAvgBurstLengthString
		{
			get { return _latestMeasurement?.RxPacketLossAvgBurstLengthString; }
		}

		public string TxPacketLossString
		{
			get { return _latestMeasurement?.TxPacketLossString; }
		}

		public string TxPacketLossAvgBurstLengthString
		{
			get { return _latestMeasurement?.TxPacketLossAvgBurstLengthString; }
		}

		public MeasurementsHistory MeasurementsHistory { get; private set; } = new MeasurementsHistory();
		public CompressedMeasurementsConfiguration CompresedMeasurementsConfiguration { get; private set; } = new CompressedMeasurementsConfiguration();

		/// <summary>
		/// Shows the count in parentheses only when it is non-zero, for example "(42)", and an
		/// empty string when the history is empty or missing.
		/// </summary>
		public string MeasurementsCountInRamString
		{
			get
			{
				var count = MeasurementsHistory?.MeasurementsCountInRam;
				if ((count != null) && (count != 0)) return "(" + count + ")";
				else return "";
			}
		}

		/// <summary>
		/// Clears the RAM history and the compressed series together, so the table and the
		/// compressed view stay consistent, and refreshes both bound views.
		/// </summary>
		public ICommand ClearMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					MeasurementsHistory?.Clear();
					_compressedMeasurements.Clear();

					RaisePropertyChanged(() => DisplayedMeasurements);
					RaisePropertyChanged(() => MeasurementsCountInRamString);
				});
			}
		}

		/// <summary>
		/// The save dialog comes first; an empty history only shows a message. The CSV has a
		/// header, one line per RAM measurement in the host's delimiter and culture, and a closing
		/// plain-text note line. File.WriteAllText replaces any existing file, and write errors are
		/// not caught here. The completion action runs only after a successful write.
		/// </summary>
		public ICommand ExportMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					string filePath;
					Action completionAction;
					if (User.ShowSaveFileDialog("csv", out filePath, out completionAction))
					{
						var ms = MeasurementsHistory?.RamMeasurements;
						if ((ms == null) || (ms.Count == 0))
						{
							User.ShowMessageToUser("No measurements");
							return;
						}

						var sb = new StringBuilder();
						var delimiter = User.CsvDelimiter; //US: ",", RU: ";"
						var cultureInfo = User.CsvCultureInfo;

						sb.AppendLine(Measurement.GetCsvHeader(delimiter));
						foreach (var m in ms) sb.AppendLine(m.ToCsvLine(delimiter, cultureInfo));
						sb.Append("The file is generated by SeldaLix Continuous Speed Test software. Please send email to support@speedtest.example in case of any problems");
						File.WriteAllText(filePath, sb.ToString());

						completionAction?.Invoke();
					}
				});
			}
		}

		/// <summary>
		/// Same flow as the plain export, but over the compressed series, whose export data is an
		/// array checked by Length.
		/// </summary>
		public ICommand ExportCompressedMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					string filePath;
					Action completionAction;
					if (User.ShowSaveFileDialog("csv", out filePath, out completionAction))
					{
						var ms = CompressedMeasurements?.CompressedMeasurementsForExport;
						if ((ms == null) || (ms.Length == 0))
						{
							User.ShowMessageToUser("No measurements");
							return;
						}

						var sb = new StringBuilder();
						var delimiter = User.CsvDelimiter; //US: ",", RU: ";"
						var cultureInfo = User.CsvCultureInfo;

						sb.AppendLine(CompressedMeasurement.GetCsvHeader(delimiter));
						foreach (var m in ms) sb.AppendLine(m.ToCsvLine(delimiter, cultureInfo));
						sb.Append("The file is generated by SeldaLix Continuous Speed Test software. Please send email to support@speedtest.example in case of any problems");
						File.WriteAllText(filePath, sb.ToString());

						completionAction?.Invoke();
					}
				});
			}
		}

		public IEnumerable<Measurement> DisplayedMeasurements
		{
			get
			{
				return MeasurementsHistory.DisplayedMeasurements;
			}
		}

		/// <summary>
		/// The page sizes offered for the table, from 10 to 100000 rows.
		/// </summary>
		public int[] DisplayMeasurementsMaxCounts
		{
			get
			{
				return new[]{10, 20, 50, 100, 200, 500,
				1000, 2000, 5000,
				10000, 20000, 50000,
				100000
			}; }
		}

		/// <summary>
		/// A null choice from the GUI falls back to 10 rows; the list notification is raised even
		/// when no history exists.
		/// </summary>
		public int? DisplayMeasurementsMaxCount
		{
			get { return MeasurementsHistory.DisplayMeasurementsMaxCount; }
			set
			{
				if (MeasurementsHistory != null) MeasurementsHistory.DisplayMeasurementsMaxCount = value ?? 10;
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		/// <summary>
		/// Moves the display window so that it ends at the given time, then refreshes the date,
		/// hour and minute pickers and the table.
		/// </summary>
		public void GoToMeasurement(DateTime dt)
		{
			if (MeasurementsHistory != null)
			{
				MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = dt;

				RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		/// <summary>
		/// Checked anchors the window at the current local time; unchecked clears the anchor, so
		/// the table shows the most recent measurements.
		/// </summary>
		public bool DisplayMeasurementsMostRecentDateHasValue
		{
			get { return MeasurementsHistory?.DisplayMeasurementsMostRecentDateTime != null; }
			set
			{
				if (MeasurementsHistory != null)
				{
					MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = value ? (DateTime?)DateTime.Now : null;
				}

				RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		/// <summary>
		/// The picker supplies a date, and the hour and minute of the current anchor are added to
		/// it, so an anchor at 14:35 moved to another day stays at 14:35 there. A null value throws
		/// ArgumentNullException.
		/// </summary>
		public DateTime? DisplayMeasurementsMostRecentDate
		{
			get { return MeasurementsHistory?.DisplayMeasurementsMostRecentDateTime; }
			set
			{
				if (value == null) throw new ArgumentNullException();

				if (MeasurementsHistory != null)
				{
					var dt = value.Value;
					dt = dt.AddHours(DisplayMeasurementsMostRecentTimeH);
					dt = dt.AddMinutes(DisplayMeasurementsMostRecentTimeM);

					MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = dt;
				}

				RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		public IEnumerable<int> HoursList { get { for (int i = 0; i < 24; i++) yield return i; } }
		/// <summary>
		/// Reads the anchor's hour, or the current local hour when no anchor is set. The setter
		/// rebuilds the anchor from its date, the new hour and the current minute, so an anchor at
		/// 09:20 set to 17 becomes 17:20 on the same day; without an anchor only the notifications
		/// are raised.
		/// </summary>
		public int DisplayMeasurementsMostRecentTimeH
		{
			get
			{
				return (MeasurementsHistory?.DisplayMeasurementsMostRecentDateTime ?? DateTime.Now).Hour;
			}
			set
			{
				if (MeasurementsHistory != null)
				{
					if (DisplayMeasurementsMostRecentDate != null)
					{
						var dt = DisplayMeasurementsMostRecentDate.Value.Date;
						dt = dt.AddHours(value);
						dt = dt.AddMinutes(DisplayMeasurementsMostRecentTimeM);

						MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = dt;
					}
				}

				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		public IEnumerable<int> MinutesList { get { for (int i = 0; i < 60; i++) yield return i; } }
		/// <summary>
		/// Mirrors the hour picker: an anchor at 09:20 set to 45 becomes 09:45 on the same day, and
		/// without an anchor nothing is stored.
		/// </summary>
		public int DisplayMeasurementsMostRecentTimeM
		{
			get
			{
				return (MeasurementsHistory?.DisplayMeasurementsMostRecentDateTime ?? DateTime.Now).Minute;
			}
			set
			{
				if (MeasurementsHistory != null)
				{
					if (DisplayMeasurementsMostRecentDate != null)
					{
						var dt = DisplayMeasurementsMostRecentDate.Value.Date;
						dt = dt.AddHours(DisplayMeasurementsMostRecentTimeH);
						dt = dt.AddMinutes(value);

						MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = dt;
					}
				}

				RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
				RaisePropertyChanged(() => DisplayedMeasurements);
			}
		}

		/// <summary>
		/// Paging is done by MeasurementsHistory; afterwards every picker is refreshed because the
		/// anchor may have moved to another date.
		/// </summary>
		public ICommand DisplayMeasurementsGotoEarlierMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					if (MeasurementsHistory != null)
					{
						MeasurementsHistory.DisplayMeasurementsMostRecentDateTime_GotoEarlierMeasurements();

						RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
						RaisePropertyChanged(() => DisplayedMeasurements);
					}
				});
			}
		}
		/// <summary>
		/// Clearing the anchor returns the table to live mode, which shows the latest measurements.
		/// </summary>
		public ICommand DisplayMeasurementsGotoMostRecentMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					if (MeasurementsHistory != null)
					{
						MeasurementsHistory.DisplayMeasurementsMostRecentDateTime = null;

						RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
						RaisePropertyChanged(() => DisplayedMeasurements);
					}
				});
			}
		}
		public ICommand DisplayMeasurementsGotoLaterMeasurements
		{
			get
			{
				return new DelegateCommand(() =>
				{
					if (MeasurementsHistory != null)
					{
						MeasurementsHistory.DisplayMeasurementsMostRecentDateTime_GotoLaterMeasurements();

						RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
						RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
						RaisePropertyChanged(() => DisplayedMeasurements);
					}
				});
			}
		}
		/// <summary>
		/// Searches back for a measurement that is not up; when one is found the window moves to
		/// it, and otherwise the user is told that none exists.
		/// </summary>
		public ICommand DisplayMeasurementsGotoPreviousDowntime
		{
			get
			{
				return new DelegateCommand(() =>
				{
					if (MeasurementsHistory != null)
					{
						if (MeasurementsHistory.GotoPreviousDisplayedMeasurement(m => !m.IsUp))
						{
							RaisePropertyChanged(() => DisplayMeasurementsMostRecentDateHasValue);
							RaisePropertyChanged(() => DisplayMeasurementsMostRecentDate);
							RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeH);
							RaisePropertyChanged(() => DisplayMeasurementsMostRecentTimeM);
							RaisePropertyChanged(() => DisplayedMeasurements);
						}
						else
						{
							User.ShowMessageToUser("Previous downtime is not found");
						}
					}
				});
			}
		}

		readonly CompressedMeasurements _compressedMeasurements = new CompressedMeasurements();
		public CompressedMeasurements CompressedMeasurements { get { return _compressedMeasurements; } }

		public ObservableCollection<CompressedMeasurement> DisplayedCompressedMeasurements { get { return _compressedMeasurements.DisplayedCompressedMeasurements; } }

		PingTester _pingTester;
		public PingTester PingTester { get { return _pingTester; } }

		/// <summary>
		/// Turning it on picks the ping targets: the verified list when no PingServers setting
		/// exists, otherwise the setting split on ';' with each part parsed as an IP address. A
		/// malformed part makes IPAddress.Parse throw. Turning it off disposes the tester and
		/// clears the reference. No change notification is raised here.
		/// </summary>
		public bool RunPingTester
		{
			get { return _pingTester != null; }
			set
			{
				if (value)
				{
					// The ping tester always starts with the verified server list (or the PingServers
					// setting's addresses, separated by ';'), replacing any custom list.
					var pingServers = Settings.GetValue(SettingsNames.PingServers);
					PingTesterConfiguration.Servers = pingServers == null ? PingTesterConfiguration.VerifiedServers : pingServers.Split(';').Select(x => new PingableServer { IPAddress = IPAddress.Parse(x) }).ToArray();
					_pingTester = new PingTester(PingTesterConfiguration);
				}
				else
				{
					_pingTester?.Dispose();
					_pingTester = null;
				}
			}
		}
		public PingTesterConfiguration PingTesterConfiguration { get; private set; } = new PingTesterConfiguration();

		public HttpDownloadTester HttpDownloadTester { get; private set; }
		/// <summary>
		/// Creates the tester only when none exists, filling in the default servers if none are
		/// configured. StartTests sets the server list first, which matters in client mode, where
		/// it points at the custom server. Turning it off disposes the tester and notifies the
		/// binding.
		/// </summary>
		public bool RunHttpDownloadTester
		{
			get { return HttpDownloadTester != null; }
			set
			{
				if (value)
				{
					if (HttpDownloadTester == null)
					{
						if (HttpDownloadTesterConfiguration.Servers == null)
							HttpDownloadTesterConfiguration.Servers = HttpDownloadTesterConfiguration.DefaultServers;

						HttpDownloadTester = new HttpDownloadTester();
					}
				}
				else
				{
					HttpDownloadTester?.Dispose();
					HttpDownloadTester = null;
				}

				RaisePropertyChanged(() => RunHttpDownloadTester);
			}
		}
		public HttpDownloadTesterConfiguration HttpDownloadTesterConfiguration { get; private set; } = new HttpDownloadTesterConfiguration();

		HttpUploadTester _httpUploadTester;
		public HttpUploadTester HttpUploadTester { get { return _httpUploadTester; } }
		/// <summary>
		/// Mirrors the download setter: it creates the tester once, with default servers when
		/// unset, and disposes it when turned off.
		/// </summary>
		public bool RunHttpUploadTester
		{
			get { return _httpUploadTester != null; }
			set
			{
				if (value)
				{
					if (_httpUploadTester == null)
					{
						if (HttpUploadTesterConfiguration.Servers == null)
							HttpUploadTesterConfiguration.Servers = HttpUploadTesterConfiguration.DefaultServers;

						_httpUploadTester = new HttpUploadTester();
					}
				}
				else
				{
					_httpUploadTester?.Dispose();
					_httpUploadTester = null;
				}

				RaisePropertyChanged(() => RunHttpUploadTester);
			}
		}
		public HttpUploadTesterConfiguration HttpUploadTesterConfiguration { get; private set; } = new HttpUploadTesterConfiguration();

		HttpScanner _httpScanner;
		/// <summary>
		/// Creates a new scanner when set to true and disposes it when set to false; no
		/// notification is raised.
		/// </summary>
		public bool RunHttpScanner
		{
			get { return _httpScanner != null; }
			set
			{
				if (value)
				{
					_httpScanner = new HttpScanner();
				}
				else
				{
					_httpScanner?.Dispose();
					_httpScanner = null;
				}
			}
		}
		public HttpScannerConfiguration HttpScannerConfiguration { get; private set; } = new HttpScannerConfiguration();

		HttpServer _httpServer;
		public HttpServer HttpServer { get { return _httpServer; } }
		/// <summary>
		/// Used by the custom server mode; StartTests sets HttpServerConfiguration.LocalHttpPort
		/// before turning it on.
		/// </summary>
		public bool RunHttpServer
		{
			get { return _httpServer != null; }
			set
			{
				if (value)
				{
					_httpServer = new HttpServer();
				}
				else
				{
					_httpServer?.Dispose();
					_httpServer = null;
				}
			}
		}
		public HttpServerConfiguration HttpServerConfiguration { get; private set; } = new HttpServerConfiguration();

		/// <summary>
		/// Exceptions from queued actions are logged without a message box, so a failing GUI update
		/// does not interrupt the user.
		/// </summary>
		ActionsQueue _guiThreadQueue = new ActionsQueue(e => HandleGuiException(e, showMessageBox: false));

		/// <summary>
		/// May be called from any thread; the action runs later, when the 50 ms timer drains the
		/// queue.
		/// </summary>
		internal void BeginInvokeInGuiThread(Action a)
		{
			_guiThreadQueue.TryEnqueue(a);
		}

		void Timer_Tick_50ms()
		{
			_guiThreadQueue.ExecuteQueued();
		}

		/// <summary>
		/// Skipped in the pauses mode and when this instance acts as a shared passive server;
		/// otherwise it takes a measurement, refreshes the summary strings and the downtimes view,
		/// and feeds the compressed series once the history reports its initialization complete.
		/// The peer count is refreshed whenever an engine exists. Exceptions are logged so that the
		/// timer keeps ticking.
		/// </summary>
		void GuiRefreshTimer_Tick()
		{
			try
			{
				if ((_selectedTestMode.Id != TestModeId.TcpUploadDownloadWithPauses)
					&& (!SubtEngineConfiguration.RoleAsSharedPassive))
				{
					_latestMeasurement = MeasurementsHistory.Measure();

					RaisePropertyChanged(() => RecentRxBandwidthString);
					RaisePropertyChanged(() => RecentTxBandwidthString);
					RaisePropertyChanged(() => RecentRttString);

					RaisePropertyChanged(() => Recent1sInstantRxJitterString);
					RaisePropertyChanged(() => Recent1sRfc3550RxJitterString);
					RaisePropertyChanged(() => Recent1sInstantTxJitterString);
					RaisePropertyChanged(() => Recent1sRfc3550TxJitterString);

					RaisePropertyChanged(() => RxPacketLossString);
					RaisePropertyChanged(() => RxPacketLossAvgBurstLengthString);
					RaisePropertyChanged(() => TxPacketLossString);
					RaisePropertyChanged(() => TxPacketLossAvgBurstLengthString);

					DowntimesTracker.UpdateGui();

						if (MeasurementsHistory.MeasurementsInitializationIsComplete(DateTimeNowUtc))
						{
							_compressedMeasurements.Input(_latestMeasurement);
						}
				}

				if (SubtEngine != null)
				{
					RaisePropertyChanged(() => SubtEngineConnectedPeersCount);
				}
			}
			catch (Exception exc)
			{
				HandleGuiException(exc);
			}
		}

		/// <summary>
		/// Refreshes the displayed log messages and, when the SUBT engine is running, re-notifies
		/// the engine property so that bound peer views reload.
		/// </summary>
		public DelegateCommand RefreshConnectedPeersGui
		{
			get
			{
				return new DelegateCommand(() =>
				{
					try
					{
						VisionChannel.RefreshDisplayedLogMessages.Execute(null);

						if (StartedSubtTest) RaisePropertyChanged(() => SubtEngine);
					}
					catch (Exception exc)
					{
						HandleGuiException(exc);
					}
				});
			}
		}

		public bool MainTestTabIsSelected { get; set; }
		bool _measurementsTabIsSelected = true;
		public bool MeasurementsTabIsSelected
		{
			get { return _measurementsTabIsSelected; }
			set
			{
				_measurementsTabIsSelected = value;
				RaisePropertyChanged(() => MeasurementsTabIsSelected);
			}
		}
		public bool UptimeStatisticsTabIsSelected { get; set; }

		/// <summary>
		/// The advanced GUI is shown unless the setting is explicitly false; a missing setting
		/// counts as shown.
		/// </summary>
		public bool ShowAdvancedGui
		{
			get { return Settings.GetBooleanValue(SettingsNames.ShowAdvancedGui) != false; }
		}

		public VisionChannel1 VisionChannel { get; private set; }

		#region app engine core

		/// <summary>
		/// Logs through the instance, and shows the message text to the user when asked.
		/// </summary>
		public static void HandleGuiException(Exception exc, bool showMessageBox = false)
		{
			if (_instance != null)
			{
				_instance.HandleGuiException(exc);

				if (showMessageBox) _instance?.User.ShowMessageToUser("Error: " + exc.Message);
			}
			else
			{
				_instance?.User.ShowMessageToUser("Error: " + exc.ToString());
			}
		}

		/// <summary>
		/// Each logging helper emits only when GetAttentionTo(module) compares less than or equal
		/// to the helper's level, so the message text is passed to Emit only when the module's
		/// configured attention permits that level.
		/// </summary>
		internal void WriteToLog_deepDetail(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.deepDetail)
				VisionChannel.Emit(module, AttentionLevel.deepDetail, message);
		}

		internal void WriteToLog_detail(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.detail)
				VisionChannel.Emit(module, AttentionLevel.detail, message);
		}

		internal void WriteToLog_higherLevelDetail(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.higherLevelDetail)
				VisionChannel.Emit(module, AttentionLevel.higherLevelDetail, message);
		}

		internal void WriteToLog_needsAttention(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.needsAttention)
				VisionChannel.Emit(module, AttentionLevel.needsAttention, message);
		}

		internal void WriteToLog_lightPain(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.lightPain)
				VisionChannel.Emit(module, AttentionLevel.lightPain, message);
		}

		internal void WriteToLog_mediumPain(string module, string message)
		{
			if (VisionChannel.GetAttentionTo(module) <= AttentionLevel.mediumPain)
				VisionChannel.Emit(module, AttentionLevel.mediumPain, message);
		}

		/// <summary>
		/// Logs at the mediumPain level with the prefix followed by the exception's full text,
		/// which includes its stack trace.
		/// </summary>
		internal void HandleException(string module, Exception exc, string prefixInLog = "error: ")
		{
			WriteToLog_mediumPain(module, prefixInLog + exc);
		}

		public void HandleGuiException(Exception exc)
		{
			WriteToLog_mediumPain("gui", "error: " + exc);
		}

		#endregion app engine core

		/// <summary>
		/// Index 0 is the startup default. The list order decides what the GUI shows and is
		/// unrelated to the numeric Id values.
		/// </summary>
		public List<TestMode> TestModes { get; private set; } = new List<TestMode>
		{
			new TestMode()
			{
				Id = TestModeId.TcpUdpUploadDownloadWithoutPauses,
				ShortText = "TCP+UDP non-stop + ping",
				Description = "TCP and UDP test, upload and download without pauses, using public third party websites (servers), P2P network and seldalix servers to measure the upload and download speed, packet loss and ping response time",
			},
			new TestMode()
			{
				Id = TestModeId.TcpUploadDownloadWithPauses,
				ShortText = "TCP with pauses (every x minutes)",
				Description = "TCP download and upload tests with pauses (intervals)",
			},
			new TestMode()
			{
				Id = TestModeId.TcpDownloadWithoutPauses,
				ShortText = "TCP non-stop download-only + ping",
				Description = "TCP download-only test without pauses, using public third party websites (servers) to measure the download speed and ping response time",
			},
			new TestMode()
			{
				Id = TestModeId.PingOnlyWithoutPauses,
				ShortText = "Ping-only non-stop",
				Description = "Just test connection (not speed): ICMP ping test without pauses, using public third party servers to measure the ping response time",
			},

			new TestMode()
			{
				Id = TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient,
				ShortText = "TCP+UDP non-stop / own server / this as client",
				Description = "TCP and UDP test, upload and download without pauses. This instance runs as 'client'; you should run the same app on another device as a 'server'.",
			},
			new TestMode()
			{
				Id = TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer,
				ShortText = "TCP+UDP non-stop / own server / this as server",
				Description = "TCP and UDP test, upload and download without pauses, using your own server. This instance runs as server",
			},
		};
		/// <summary>
		/// The mobile list leaves out the mode in which this instance acts as a server.
		/// </summary>
		public List<TestMode> TestModesMobile
		{
			get
			{
				return TestModes.Where(x => x.Id != TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer).ToList();
			}
		}
		public class TestMode
		{
			public TestModeId Id { get; set; }
			public string ShortText { get; set; }
			public string Description { get; set; }
		}

		/// <summary>
		/// The explicit values start at 2 and are fixed, so adding members does not shift the
		/// existing numbers.
		/// </summary>
		public enum TestModeId
		{
			TcpUdpUploadDownloadWithoutPauses = 2,
			TcpDownloadWithoutPauses = 3,
			TcpUploadDownloadWithPauses = 4,
			PingOnlyWithoutPauses = 5,

			TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient = 6,
			TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer = 7,
		}
		TestMode _selectedTestMode;
		public int PauseBetweenTestsM { get; set; } = 5;
		public ushort CustomServerPort { get; set; } = 9200;

		/// <summary>
		/// The mode cannot change while tests are running. Every derived flag is notified.
		/// Recommended limits are applied only while neither limit has come from the GUI: the
		/// pauses mode gets tx 100 and rx 400, the download-only mode gets rx 100, and the TcpUdp
		/// mode gets tx 2 and rx 10. Any clamping uses the new mode's minimums and maximums, since
		/// the field is set first.
		/// </summary>
		public TestMode SelectedTestMode
		{
			get { return _selectedTestMode; }
			set
			{
				if (RunningTests) throw new InvalidOperationException("Can not change mode when test is running");

				_selectedTestMode = value;
				RaisePropertyChanged(() => SelectedTestMode);
				RaisePropertyChanged(() => SelectedTestMode_PauseBetweenTestsVisible);
				RaisePropertyChanged(() => SelectedTestMode_AccessesThirdPartyServers);
				RaisePropertyChanged(() => SelectedTestMode_CustomServers);
				RaisePropertyChanged(() => SelectedTestMode_ThisInstanceAsClient);
				RaisePropertyChanged(() => SelectedTestMode_ThisInstanceAsServer);

				RaisePropertyChanged(() => SelectedTestMode_Subt);

				RaisePropertyChanged(() => SelectedTestMode_UploadEnabled);
				RaisePropertyChanged(() => SelectedTestMode_UploadEnabled_AndRunningTests);
				RaisePropertyChanged(() => SelectedTestMode_UploadLimitEnabled);

				RaisePropertyChanged(() => SelectedTestMode_DownloadEnabled);
				RaisePropertyChanged(() => SelectedTestMode_DownloadEnabled_AndRunningTests);
				RaisePropertyChanged(() => SelectedTestMode_DownloadLimitEnabled);

				RaisePropertyChanged(() => SelectedTestMode_XamarinDetailsVisible);

				//apply recommended values of bandwidth limits when switched by gui
				if (!_txBandwidthLimitForAllTestsMbpsChangedByGui && !_rxBandwidthLimitForAllTestsMbpsChangedByGui)
				{
					switch (_selectedTestMode.Id)
					{
						case TestModeId.TcpUdpUploadDownloadWithoutPauses:
							TxBandwidthLimitForAllTestsMbpsInternal = 2;
							RxBandwidthLimitForAllTestsMbpsInternal = 10;
							break;
						case TestModeId.TcpUploadDownloadWithPauses:
							TxBandwidthLimitForAllTestsMbpsInternal = 100;
							RxBandwidthLimitForAllTestsMbpsInternal = 400;
							break;
						case TestModeId.TcpDownloadWithoutPauses:
							RxBandwidthLimitForAllTestsMbpsInternal = 100;
							break;

						default:
							//No changes in TcpUdpUploadDownloadWithoutPauses_OwnServer_Client/Server
							//and PingOnlyWithoutPauses modes
							break;
					}
				}
			}
		}
		public bool SelectedTestMode_PauseBetweenTestsVisible { get { return _selectedTestMode.Id == TestModeId.TcpUploadDownloadWithPauses; } }
		/// <summary>
		/// These are the modes that reach public third-party servers; StartTests resets the HTTP
		/// server lists to their defaults for them.
		/// </summary>
		public bool SelectedTestMode_AccessesThirdPartyServers
		{
			get
			{
				return (_selectedTestMode.Id == TestModeId.TcpUploadDownloadWithPauses)
					|| (_selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses)
					|| (_selectedTestMode.Id == TestModeId.TcpDownloadWithoutPauses);
			}
		}
		public bool SelectedTestMode_CustomServers { get { return _selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient || _selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer; } }
		public bool SelectedTestMode_ThisInstanceAsClient { get { return _selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient; } }
		public bool SelectedTestMode_ThisInstanceAsServer { get { return _selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer; } }
		/// <summary>
		/// SUBT traffic runs in the TcpUdp mode and in both custom server modes, and only there
		/// does TargetSubtBandwidthMbps reserve a share.
		/// </summary>
		public bool SelectedTestMode_Subt
		{
			get { return _selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses || (_selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient) || (_selectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer); }
		}
		public bool SelectedTestMode_UploadEnabled { get { return _selectedTestMode.Id != TestModeId.TcpDownloadWithoutPauses && (_selectedTestMode.Id != TestModeId.PingOnlyWithoutPauses); } }
		public bool SelectedTestMode_UploadEnabled_AndRunningTests
		{
			get { return SelectedTestMode_UploadEnabled && RunningTests; }
		}
		/// <summary>
		/// In server mode the limits are not editable, although uploads stay enabled for display.
		/// </summary>
		public bool SelectedTestMode_UploadLimitEnabled { get { return SelectedTestMode_UploadEnabled && (_selectedTestMode.Id != TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer); } }
		public bool SelectedTestMode_DownloadEnabled { get { return _selectedTestMode.Id != TestModeId.PingOnlyWithoutPauses; } }
		public bool SelectedTestMode_DownloadEnabled_AndRunningTests
		{
			get { return SelectedTestMode_DownloadEnabled && RunningTests; }
		}
		public bool SelectedTestMode_DownloadLimitEnabled { get { return SelectedTestMode_DownloadEnabled && (_selectedTestMode.Id != TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer); } }
		public bool SelectedTestMode_XamarinDetailsVisible { get { return _selectedTestMode.Id != TestModeId.PingOnlyWithoutPauses; } }

		public bool RunningTests { get; private set; }

		StoppableAsyncTest _runningTcpUploadDownloadTestWithPauses;
		StoppableAsyncTest _runningNatTest;

		/// <summary>
		/// Each read builds a command that starts the selected mode. The third-party modes first
		/// restore the default HTTP servers, which client mode may have replaced with a custom URL.
		/// After the mode switch, the NAT test starts without being awaited and RunningTests is
		/// set. Errors are logged and leave RunningTests false, although testers started before the
		/// error keep running until StopTests.
		/// </summary>
		public ICommand StartTests
		{
			get
			{
				return new DelegateCommand(() =>
				{
					try
					{
						if (RunningTests) throw new InvalidOperationException("Test is already running");

						if (SelectedTestMode_AccessesThirdPartyServers) //if server settings was changed in tcp-only test
						{
							HttpDownloadTesterConfiguration.Servers = HttpDownloadTesterConfiguration.DefaultServers;
							HttpUploadTesterConfiguration.Servers = HttpUploadTesterConfiguration.DefaultServers;
						}

						switch (_selectedTestMode.Id)
						{
							#region TcpUdpUploadDownloadWithoutPauses_OwnServer_Client
							case TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsClient:
								// Returns before RunningTests is set, so the user can enter a host
								// and start again.
								if (string.IsNullOrEmpty(CustomServerHost))
								{ User.ShowMessageToUser("Please enter IP address of your server"); return; }

								SubtEngineConfiguration.RoleAsUser = true;
								SubtEngineConfiguration.RoleAsCoordinator = false;
								SubtEngineConfiguration.RoleAsSharedPassive = false;

								SubtEngineConfiguration.LocalUdpPortRangeStart = null; //select free port automatically

								SubtEngineConfiguration.SocketsCount = 1;

								IPAddress serverAddress;
								// An IP literal is used as it is; otherwise the first DNS result
								// is taken, and a lookup failure throws into the command's catch.
								if (!IPAddress.TryParse(CustomServerHost, out serverAddress))
									serverAddress = Dns.GetHostEntry(CustomServerHost).AddressList[0];

								// The same port serves the SUBT coordinator and both HTTP test
								// URLs on the custom server.
								SubtEngineConfiguration.Coordinators = new[] { new IPEndPoint(serverAddress, CustomServerPort) };

								HttpDownloadTesterConfiguration.Servers = new[] { "http://" + CustomServerHost + ":" + CustomServerPort + "/" };
								// The size argument is 1024 × 1024 × 1024 = 1,073,741,824.
								HttpUploadTesterConfiguration.Servers = new[] { new HttpUploadServerInfo("http://" + CustomServerHost + ":" + CustomServerPort + "/", 1024 * 1024 * 1024, false) };

								RunHttpDownloadTester = true;
								RunHttpUploadTester = true;

								InitializeSubtTest.Execute(null);
								break;
							#endregion TcpUdpUploadDownloadWithoutPauses_OwnServer_Client

							#region TcpUdpUploadDownloadWithoutPauses_OwnServer_Server
							case TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer:
								// As a server this instance coordinates and relays but does not
								// test as a user; the SUBT UDP port and the HTTP port are both
								// CustomServerPort, 9200 unless configured.
								SubtEngineConfiguration.RoleAsCoordinator = true;
								SubtEngineConfiguration.RoleAsSharedPassive = true;
								SubtEngineConfiguration.RoleAsUser = false;

								SubtEngineConfiguration.LocalUdpPortRangeStart = CustomServerPort;
								SubtEngineConfiguration.SocketsCount = 1;

								HttpServerConfiguration.LocalHttpPort = CustomServerPort;

								// With no coordinators configured, RunNatTestAsync falls back to
								// the public coordinator servers.
								SubtEngineConfiguration.Coordinators = null;

								RunHttpServer = true;
								InitializeSubtTest.Execute(null);
								break;
							#endregion TcpUdpUploadDownloadWithoutPauses_OwnServer_Server

							#region TcpUdpUploadDownloadWithoutPauses
							case TestModeId.TcpUdpUploadDownloadWithoutPauses:
								// Set before InitializeDefaultSubtSettings, which resets
								// LocalUdpPortRangeStart but not this desired value.
								SubtEngineConfiguration.DesiredLocalUdpPortRangeStart = 34987;

								RunHttpDownloadTester = true;
								RunHttpUploadTester = true;
								RunPingTester = true;

								// Called directly and again inside InitializeSubtTest, unless
								// developer mode is on; each call draws new random coordinator
								// ports.
								InitializeDefaultSubtSettings(); //includes SubtEngineConfiguration.LocalUdpPortRangeStart = null;
								InitializeSubtTest.Execute(null);
								break;
							#endregion TcpUdpUploadDownloadWithoutPauses

							#region TcpDownloadWithoutPauses
							case TestModeId.TcpDownloadWithoutPauses:
								RunHttpDownloadTester = true;
								RunPingTester = true; //Uses ping as fallback; and ping is very small load
								break;
							#endregion TcpDownloadWithoutPauses

							#region PingOnlyWithoutPauses
							case TestModeId.PingOnlyWithoutPauses:
								RunPingTester = true;
								break;
							#endregion PingOnlyWithoutPauses

							#region TcpUploadDownloadWithPauses
							#region TcpUploadDownloadTestWithPauses
							case TestModeId.TcpUploadDownloadWithPauses:
								_runningTcpUploadDownloadTestWithPauses = new StoppableAsyncTest();
								// Not awaited: the loop runs in the background on its own stop
								// object until StopTests sets it stopped.
								RunTcpUploadDownloadTestWithPauses(_runningTcpUploadDownloadTestWithPauses);
								StatusIsVisible = true;
								break;
							#endregion TcpUploadDownloadTestWithPauses
							#endregion TcpUploadDownloadWithPauses

							#region default
							default:
								throw new Exception("unknown mode");
							#endregion default
						}

						// Not awaited; the method's own catch logs failures, so a failed NAT test
						// never blocks or fails the start.
						RunNatTestAsync();

						RunningTests = true;
						RaisePropertyChanged(() => RunningTests);
						RaisePropertyChanged(() => SelectedTestMode_UploadEnabled_AndRunningTests);
						RaisePropertyChanged(() => SelectedTestMode_DownloadEnabled_AndRunningTests);
					}
					catch (Exception exc)
					{
						HandleException("gui", exc);
					}
				});
			}
		}

		/// <summary>
		/// Creates the stop object first, so that StopTests can mark it stopped. It probes the
		/// configured coordinators, or four public servers on random ports when none are
		/// configured. It then publishes the public IP and a NAT type of "cone" when short-term
		/// port mapping is static and "symmetric" when it is not, or null when no behaviour was
		/// found. Notifications go through the GUI queue whichever thread resumes after the await.
		/// </summary>
		async Task RunNatTestAsync()
		{
			try
			{
				_runningNatTest = new StoppableAsyncTest();

				var coordinators = new List<IPEndPoint>();
				if (SubtEngineConfiguration.Coordinators != null) coordinators.AddRange(SubtEngineConfiguration.Coordinators);
				// With no configured coordinators the public servers are used, on a random port
				// from 10000 to 10007 each (the base is the SubtCoordinatorsPort setting when given).
				if (coordinators.Count == 0)
				{
					IPAddress address = MainServerAddress;
					IPAddress address2 = Server2Address;
					IPAddress address3 = Server3Address;
					IPAddress address4 = Server4Address;

					coordinators.AddRange(new[] {
						new IPEndPoint(address, CoordinatorsPort + Random.Next(8)),
						new IPEndPoint(address2, CoordinatorsPort + Random.Next(8)),
						new IPEndPoint(address3, CoordinatorsPort + Random.Next(8)),
						new IPEndPoint(address4, CoordinatorsPort + Random.Next(8))
					});
				}

				var result = await NatTest.NatTest.Test(_runningNatTest, coordinators.ToArray(), VisionChannel);
				PublicIp = result.LocalPublicIpAddress.ToString();
				if (result.NatBehaviour != null) NatType = result.NatBehaviour.PortsMappingIsStatic_ShortTerm ? "cone" : "symmetric";
				else NatType = null;

				BeginInvokeInGuiThread(() =>
				{
					RaisePropertyChanged(() => PublicIp);
					RaisePropertyChanged(() => PublicIpIsVisible);

					RaisePropertyChanged(() => NatType);
					RaisePropertyChanged(() => NatTypeIsVisible);
				});
			}
			catch (Exception exc)
			{
				HandleException("nat", exc);
			}
		}

		bool _statusIsVisible;
		public bool StatusIsVisible
		{
			get { return _statusIsVisible; }
			set
			{
				_statusIsVisible = value;
				RaisePropertyChanged(() => StatusIsVisible);
			}
		}
		string _testStatus;
		public string TestStatus
		{
			get { return _testStatus; }
			set
			{
				_testStatus = value;
				RaisePropertyChanged(() => TestStatus);
			}
		}

		/// <summary>
		/// Cycles until stopped: download phase, upload phase, then a pause. Each phase turns its
		/// tester on, waits the averaging time, polls every 50 ms until the tester is ready,
		/// records the figure and turns the tester off. StopTests marks the test stopped before it
		/// clears the testers, and each condition tests IsStopped first. Stopping mid-phase leaves
		/// the tester for StopTests to turn off.
		/// </summary>
		async Task RunTcpUploadDownloadTestWithPauses(StoppableAsyncTest sat)
		{
			while (!sat.IsStopped)
			{
				TestStatus = "downloading...";
				RunHttpDownloadTester = true;
				await _guiThreadQueue.WaitAsync(HttpDownloadTesterConfiguration.ActualDownloadBandwidthAveragingTime, "RunTcpUploadDownloadWithPauses df674");
				while (!sat.IsStopped && !HttpDownloadTester.Ready) await _guiThreadQueue.WaitAsync(TimeSpan.FromMilliseconds(50), "RunTcpUploadDownloadWithPauses 2525");

				if (!sat.IsStopped)
				{
					// The download figure starts the record; Measure(measurement) later adds the
					// upload figures to this same object before it is stored.
					var measurement = MeasurementsHistory.Measure();
					_latestMeasurement = measurement;
					RaisePropertyChanged(() => RecentRxBandwidthString);

					RunHttpDownloadTester = false;

					TestStatus = "uploading...";
					RunHttpUploadTester = true;
					await _guiThreadQueue.WaitAsync(HttpUploadTesterConfiguration.ActualUploadBandwidthAveragingTime, "RunTcpUploadDownloadWithPauses sfdw544");
					while (!sat.IsStopped && !HttpUploadTester.Ready) await _guiThreadQueue.WaitAsync(TimeSpan.FromMilliseconds(50), "RunTcpUploadDownloadWithPauses 2345");

					if (!sat.IsStopped)
					{
						MeasurementsHistory.Measure(measurement);
						RunHttpUploadTester = false;

						RaisePropertyChanged(() => RecentTxBandwidthString);

						// Only complete download-plus-upload records reach the history and the
						// compressed series.
						MeasurementsHistory.AddNewMeasurement(measurement);
						RaisePropertyChanged(() => DisplayedMeasurements);
						RaisePropertyChanged(() => MeasurementsCountInRamString);

						_compressedMeasurements.Input(measurement);

						TestStatus = "pause";
						Stopwatch sw = Stopwatch.StartNew();
						// The status updates every 200 ms. With a 5 minute pause and 75.4 s
						// elapsed, 224.6 s remain, so it reads "pause... 3:44".
						while (!sat.IsStopped)
						{
							await _guiThreadQueue.WaitAsync(TimeSpan.FromMilliseconds(200), "RunTcpUploadDownloadWithPauses 35f");

							var elapsedTime = sw.Elapsed;
							if (elapsedTime.TotalMinutes >= PauseBetweenTestsM) break;

							var remainingPauseTime = TimeSpan.FromMinutes(PauseBetweenTestsM) - elapsedTime;
							TestStatus = "pause... " + ((int)remainingPauseTime.TotalMinutes) + ":"
								+ remainingPauseTime.Seconds.ToString("D2");
						}
					}
				}
			}
		}

		/// <summary>
		/// Marks the NAT and pauses tests stopped and drops their references, disposes the SUBT
		/// engine, turns every tester off through its setter and resets the status. It can run
		/// while nothing is running; Dispose calls it in exactly that case. Errors are logged and
		/// not rethrown.
		/// </summary>
		public ICommand StopTests
		{
			get
			{
				return new DelegateCommand(() =>
				{
					try
					{
						if (_runningNatTest != null)
						{
							_runningNatTest.IsStopped = true;
							_runningNatTest = null;
						}

						if (_runningTcpUploadDownloadTestWithPauses != null)
						{
							_runningTcpUploadDownloadTestWithPauses.IsStopped = true;
							_runningTcpUploadDownloadTestWithPauses = null;
						}

						DeInitializeSubtTest.Execute(null);

						RunHttpDownloadTester = false;
						RunHttpUploadTester = false;
						RunHttpServer = false;
						RunPingTester = false;

						RunningTests = false;
						StatusIsVisible = false;
						TestStatus = "";

						RaisePropertyChanged(() => RunningTests);
						RaisePropertyChanged(() => SelectedTestMode_UploadEnabled_AndRunningTests);
						RaisePropertyChanged(() => SelectedTestMode_DownloadEnabled_AndRunningTests);
					}
					catch (Exception exc)
					{
						HandleException("gui", exc);
					}
				});
			}
		}

		public string CustomServerHost { get; set; }

		/// <summary>
		/// Lists only IPv4 addresses, skips 169.254.x.x link-local addresses and joins the rest
		/// with ';'; any lookup error yields an empty string.
		/// </summary>
		public string LocalIpAddresses
		{
			get
			{
				var sb = new StringBuilder();

				try
				{
					foreach (var addr in Dns.GetHostEntry(Environment.MachineName).AddressList)
					{
						if ((addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
							&& !addr.ToString().StartsWith("169.254.")		//"local only" addresses for use on a single network link
							)
						{
							if (sb.Length != 0) sb.Append(";");
							sb.Append(addr.ToString());
						}
					}
				}
				catch { }

				return sb.ToString();
			}
		}

		/// <summary>
		/// Each read builds a command that runs netsh to add an inbound allow rule for this
		/// executable. The user is told the outcome in each case: failure to start, a non-zero exit
		/// code, or success with a reminder about third-party firewalls.
		/// </summary>
		public ICommand OpenAccessInFirewall
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// 1 selects the add-rule arguments and 0 the delete-rule arguments; the value
					// is fixed at 1 here.
					int add1_delete0 = 1;
					string appName = "SeldaLix CST";
					// The full path of the running executable is quoted inside the arguments, so
					// paths with spaces stay one argument.
					string appExePath = Process.GetCurrentProcess().MainModule.FileName;

					Process netsh = new Process();
					netsh.StartInfo.FileName = "netsh";
					if (add1_delete0 != 0)
						netsh.StartInfo.Arguments = "advfirewall firewall add rule name=\"" + appName + "\" dir=in action=allow program=\"" + appExePath + "\" enable=yes";
					else
						netsh.StartInfo.Arguments = "advfirewall firewall delete rule name=\"" + appName + "\"";
					// "runas" with shell execute asks for elevation, which netsh needs to change
					// firewall rules; the call waits for netsh to exit. A declined elevation or a
					// failed rule command is reported as such.
					netsh.StartInfo.Verb = "runas";
					netsh.StartInfo.UseShellExecute = true;
					try
					{
						netsh.Start();
					}
					catch (System.ComponentModel.Win32Exception exc)
					{
						User.ShowMessageToUser("Failed to open access in Windows Firewall: " + exc.Message);
						return;
					}
					// Waits without a timeout; the GUI thread is blocked until netsh exits.
					netsh.WaitForExit();
					if (netsh.ExitCode != 0)
					{
						User.ShowMessageToUser("Failed to open access in Windows Firewall: netsh exit code " + netsh.ExitCode);
						return;
					}

					User.ShowMessageToUser("Successfully opened access in Windows Firewall.\r\n\r\nPlease also open incoming network connections to this program in antivirus, if you have antivirus running with its own firewall");
				});
			}
		}

		public bool PublicIpIsVisible { get { return PublicIp != null; } }
		public string PublicIp { get; set; }

		public bool NatTypeIsVisible { get { return NatType != null; } }
		public string NatType { get; set; }

		/// <summary>
		/// Diagnostic one-liner. uptime_sw comes from the stopwatch and uptime_sys from the wall
		/// clock, so the two differ after a clock change. Memory figures use integer division by
		/// 1024 × 1024, so 157,286,400 bytes show as 150MB.
		/// </summary>
		public string Status
		{
			get
			{
				return "ver: " + MiscProcedures.CompilationDateTimeUtc.ToString("yyMMdd-HH:mm")
					+ " uptime_sw: " + _stopwatch.Elapsed.TotalHours.ToString("0.00") + "h"
					+ " uptime_sys: " + (DateTime.UtcNow - _startTimeUtc).TotalHours.ToString("0.00") + "h"

					+ " OS: " + MiscProcedures.EnvironmentInfo.OsType + " " + MiscProcedures.EnvironmentInfo.OsVersionString
					+ " device: " + MiscProcedures.EnvironmentInfo.DeviceModelInfo + " " + MiscProcedures.EnvironmentInfo.DeviceId

					+ " GC_RAM: " + (GC.GetTotalMemory(false) / 1024 / 1024) + "MB"
					+ ", RAM: " + (Process.GetCurrentProcess().PrivateMemorySize64 / 1024 / 1024) + "MB";
			}
		}
	}
}
