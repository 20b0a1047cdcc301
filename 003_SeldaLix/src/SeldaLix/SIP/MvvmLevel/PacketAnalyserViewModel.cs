using System;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// The passive mode's packet analyser: the engine's analyser (null until the engine has
	/// created it) and the reading of pcap files through it.
	/// </summary>
	public class PacketAnalyserViewModel : BaseNotify
	{
		private readonly MainViewModel _mainViewModel;

		public PacketAnalyserViewModel(MainViewModel mainViewModel)
		{
			_mainViewModel = mainViewModel;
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
