using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	/// <summary>
	/// The VoIP readiness test inside the readiness tester's window (which loads this assembly
	/// and creates this control by name): it runs MainViewModel with its own settings file, pumps
	/// the GUI actions on the dispatcher and reports when initializing and the VoIP status
	/// scripts are complete.
	/// </summary>
	public class VoipReadinessTesterGui : UserControl, IDisposable
	{
		/// <summary>
		/// The readiness tester saves the AutoConfigure answer under this name beside the downloaded SeldaLix.SIP.dll.
		/// </summary>
		public static readonly string[] SettingsFileNames = { System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(VoipReadinessTesterGui).Assembly.Location), "SeldaLix.VoipReadinessTester.settings.xml") };

		private readonly MainViewModel _vm;
		private readonly DispatcherTimer _timer;
		private readonly TextBlock _status = new TextBlock();
		private Action<string> _initializingCompleted;

		public VoipReadinessTesterGui()
		{
			Content = _status;
			ProductInfo.ProductTypeAndVersion = "VoIP readiness test " + CompilationInfo.GetCompilationDateTimeUtc();
			_vm = new MainViewModel(new Launcher(this), null, false, "VoipReadinessTest", SettingsFileNames);
			_vm.InitializingCompleted += () => Dispatcher.BeginInvoke(new Action(() =>
			{
				var a = _initializingCompleted;
				if (a != null)
					a(null);
			}));
			_timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(10) };
			_timer.Tick += (s, e) =>
			{
				try
				{
					_vm.ExecuteQueuedActionsInGuiThread();
				}
				catch (Exception exc)
				{
					_vm.OnException(exc);
				}
			};
			_timer.Start();
		}

		/// <summary>
		/// The action gets null when the VoIP module is ready (at once if it already is).
		/// </summary>
		public void SubscribeToInitializingCompleted(Action<string> onCompleted)
		{
			_initializingCompleted += onCompleted;
			if (_vm.InitializingIsCompleted)
				onCompleted(null);
		}

		public void SubscribeToVoipStatusScriptsCompleted(Action onCompleted)
		{
			_vm.VoipStatusScriptsCompleted += onCompleted;
		}

		/// <summary>
		/// The value of the setting of that name in the test's settings file (null when not set).
		/// </summary>
		public string GetSettingStringValue(string name)
		{
			var doc = StaticObjects.XmlSettingsDocument_readonly;
			var e = doc == null ? null : StaticObjects.GetSettingsElement(doc, name, false);
			return e == null ? null : e.Value;
		}

		public void Dispose()
		{
			_timer.Stop();
			_vm.Dispose(true);
		}

		private class Launcher : IMainViewModelLauncher
		{
			private readonly VoipReadinessTesterGui _gui;

			public Launcher(VoipReadinessTesterGui gui)
			{
				_gui = gui;
			}

			public bool GuiIsEnabled { get { return true; } }
			public DateTime DateTimeNowForScheduler { get { return DateTime.Now; } }

			public void TryShowStringToUser(string str)
			{
				_gui.Dispatcher.BeginInvoke(new Action(() => _gui._status.Text = str));
			}

			public void TrySetCliExitCode(int exitCode)
			{
			}

			public void TryOutputCliString(string str, bool errorOrNormal)
			{
			}

			public bool DontRetryToOpenLocalSipPort { get { return false; } }

			public void ExitCli(int code)
			{
				throw new NotSupportedException("can not exit CLI: running in the readiness tester's window");
			}

			public LauncherType LauncherType { get { return LauncherType.SIP; } }
		}
	}
}
