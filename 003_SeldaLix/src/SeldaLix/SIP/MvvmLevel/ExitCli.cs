using System;
using System.Diagnostics;
using System.Threading;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// Ends a CLI run: no new calls are made or accepted, the current calls get up to
	/// GracefulExitTimeout to end, then the launcher exits with the code (once: later requests
	/// are ignored).
	/// </summary>
	public static class ExitCli
	{
		public static readonly TimeSpan GracefulExitTimeout = TimeSpan.FromSeconds(30);

		private static int _exiting;

		public static void BeginGracefulExitIfNotAlreadyExiting(int exitCode, SoftswitchKernel ssk)
		{
			if (Interlocked.Exchange(ref _exiting, 1) != 0)
				return;
			var vm = ssk.MainViewModel;
			Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Info, ">> ExitCli.BeginGracefulExitIfNotAlreadyExiting(exitCode={0}) current calls: {1}", exitCode, ssk.CallsCount);
			vm.SetCreateCallsOnTimer(false, false);
			vm.RejectAllNewIncomingCallsAfterThisNumber(0);
			var thread = new Thread(() =>
			{
				var sw = Stopwatch.StartNew();
				while (ssk.CallsCount > 0 && sw.Elapsed < GracefulExitTimeout)
					Thread.Sleep(100);
				vm.Launcher.ExitCli(exitCode);
			}) { IsBackground = true, Name = "ExitCli" };
			thread.Start();
		}
	}
}
