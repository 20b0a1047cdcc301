using System;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// The passive mode's packet analyser: the engine's analyser (null until the engine has
	/// created it) and the reading of pcap files through it. Live capture of other hosts' traffic
	/// needs the capture driver, which is not rebuilt: passive mode says so once.
	/// </summary>
	public class PacketAnalyserViewModel : BaseNotify
	{
		private readonly MainViewModel _mainViewModel;

		public PacketAnalyserViewModel(MainViewModel mainViewModel)
		{
			_mainViewModel = mainViewModel;
			StaticObjects.Processor.TimerOn1s += ReportLiveCaptureIsNotAvailable;
		}

		private void ReportLiveCaptureIsNotAvailable()
		{
			if (_mainViewModel.OperationMode != MainViewModel.OperationMode_Passive)
				return;
			StaticObjects.Processor.TimerOn1s -= ReportLiveCaptureIsNotAvailable;
			const string text = "live capture of other hosts' traffic is not available (no capture driver); passive mode reads pcap files (PcapFileName)";
			Logs.WriteToLog(LogModule.mvvm, null, LogLevel.Warning, text);
			_mainViewModel.Launcher.TryOutputCliString(text, false);
		}

		/// <summary>
		/// Set when the engine creates its packet analyser.
		/// </summary>
		public IPacketAnalyser PacketAnalyser { get; set; }

		public void ProcessPcapFileProcedure(string pcapFileName)
		{
			var analyser = PacketAnalyser;
			if (analyser == null)
				throw new InvalidOperationException("packet analyser is not created");
			analyser.ProcessPcapFile(pcapFileName);
		}
	}
}
