/*
 * Runs the softswitch as a Windows service. The constructor sets static product identity fields
 * before any start. OnStart2 then builds a console-only launcher, the main view model (with the
 * fixed settings file list and log prefix) and a web server that takes the view model's firewall.
 * Finally it hooks a roughly 10 ms timer on the launcher's processor to run actions the view model
 * has queued for its GUI thread. The three instance fields link startup to OnStop2, which disposes
 * them, and both methods are public, so code holding the instance can call them without the
 * service controller.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.ServiceProcess;

namespace SeldaLix
{
    public class SoftSwitchService : ServiceBase
    {
        private MainViewModel _vm;
        private Launcher _launcher;
        private WebServer.WebServer _webServer;
        /// <summary>
        /// Passed unchanged to MainViewModel as its settingsFileNames argument.
        /// </summary>
        static public readonly string[] settingsFileNames = new string[]
			{
				  "seldalix.softswitch.settings.xml"
			};
        public const string logFileNamePrefix = "SS";

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "Service1";
        }

        public SoftSwitchService()
        {
			// These static fields are set in the constructor, which runs before OnStart, so they
			// already hold when the view model is created.
			ProductInfo.ProductTypeAndVersion = "PBX/Softswitch " + CompilationInfo.GetCompilationDateTimeUtc();
			ProductInfo.WebInterfaceAppTitle = "SeldaLix SoftSwitch";
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			InitializeComponent();
        }

        /// <summary>
        /// Tells the view model it runs without a GUI. User messages and CLI output go to the
        /// console, exit code requests do nothing, and ExitCli throws NotImplementedException
        /// because there is no CLI to leave.
        /// </summary>
        private class Launcher : IMainViewModelLauncher, IDisposable
        {
            public readonly Processor Processor;
            public Launcher()
            {
                // With numberOfThreads set to 1, a single thread handles the view model's
                // GUI-thread work, so queued actions run one at a time.
                this.Processor = new Processor("SoftSwitch service GUI thread", numberOfThreads: 1);
            }
            public bool GuiIsEnabled { get { return false; } }
            public DateTime DateTimeNowForScheduler { get { return DateTime.Now; } }
            public void TryShowStringToUser(string str)
            {
                Console.WriteLine(str);
            }
            public void TrySetCliExitCode(int exitCode)
            {
                return;
            }
            public void TryOutputCliString(string str, bool errorOrNormal)
            {
                Console.WriteLine(str);
            }
            bool IMainViewModelLauncher.DontRetryToOpenLocalSipPort
            { get { return false; } }

            void IMainViewModelLauncher.ExitCli(int code)
            { throw new NotImplementedException("can not exit CLI: running in windows service mode"); }

            LauncherType IMainViewModelLauncher.LauncherType
			{ get { return LauncherType.winService; } }

            public void Dispose()
            {
                if (this.Processor != null)
                    this.Processor.Dispose();
            }
        }

        protected override void OnStart(string[] args)
        {
			OnStart2();
        }

        public void OnStart2()
        {
            try
            {
                StaticObjects.SendDemoEvent(
                    "info",
                    "SIP PBX/Softswitch exe is launched, version " + StaticObjects.AssemblyVersion +
                    " compiled at " + CompilationInfo.GetCompilationDateTimeUtc());

                this._launcher = new Launcher();
                // isFailOverInstance false and a null developer dictionary start this as a normal
                // instance.
                this._vm = new MainViewModel(
                                    launcher: this._launcher,
                                    logFileNamePrefix: logFileNamePrefix,
                                    settingsFileNames: settingsFileNames,
                                    isFailOverInstance: false,
                                    developerDictionary: null);
                _vm.CdrDataGridColumnVisibilityManager.BeginInitializeColumnsFromXamlResourcesForNonGui();
                // The web UI (WebServerAddress:WebServerPort of the settings).
                this._webServer = new WebServer.WebServer(_vm.Firewall);
                this._webServer.Start();

                // Each tick drains the view model's queued actions. Any exception they raise goes
                // to the view model's OnException, so it does not escape the timer callback.
                this._launcher.Processor.TimerOnAbout10ms += () =>
                {
                    try
                    {
                        if (this._vm != null)
                            this._vm.ExecuteQueuedActionsInGuiThread();
                    }
                    catch (Exception exc1)
                    {
                        if (this._vm != null)
                            this._vm.OnException(exc1);
                    }
                };
            }
            catch (Exception exc)
            {
                // Any failure during startup propagates out of OnStart to the service controller.
                throw exc;
            }
        }

        protected override void OnStop()
        {
			OnStop2();
        }

		public void OnStop2()
		{
			// The web server and the view model are disposed first, then the launcher whose Processor fires the timer.
			// Each step is skipped if startup never assigned it.
			if (this._webServer != null)
				this._webServer.Dispose();
			if (this._vm != null)
				this._vm.Dispose(disposeAsync: true);

			if (this._launcher != null)
				this._launcher.Dispose();
		}
    }//SoftSwitchService
}//ns
