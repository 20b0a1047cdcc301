using System;
using SeldaLix.SIP.MvvmLevel;

namespace CYNOVIA.SIPTester
{
	/// <summary>
	/// The form hosts MainViewModel: its timer runs the actions queued for the GUI thread (OnTimer),
	/// and what the view model shows to the user goes to the form's log.
	/// </summary>
	public partial class TesterForm
	{
		bool IMainViewModelLauncher.GuiIsEnabled { get { return true; } }
		DateTime IMainViewModelLauncher.DateTimeNowForScheduler { get { return DateTime.Now; } }
		void IMainViewModelLauncher.TryShowStringToUser(string str) { WriteToLog("{0}", str); }
		void IMainViewModelLauncher.TrySetCliExitCode(int exitCode) { }
		void IMainViewModelLauncher.TryOutputCliString(string str, bool errorOrNormal) { }
		bool IMainViewModelLauncher.DontRetryToOpenLocalSipPort { get { return false; } }
		void IMainViewModelLauncher.ExitCli(int code) { Environment.Exit(code); }
		LauncherType IMainViewModelLauncher.LauncherType { get { return LauncherType.SIP; } }
	}
}
