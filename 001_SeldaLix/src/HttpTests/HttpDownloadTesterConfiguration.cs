using System;
using System.Linq;
using SeldaLix.AppEngine;

namespace SeldaLix.HttpTests
{
	public class HttpDownloadTesterConfiguration
	{
		public string[] Servers;

		/// <summary>
		/// The third-party download URLs: setting HttpDownloadServers, URLs separated by ';'. There is no built-in list.
		/// </summary>
		public static string[] DefaultServers
		{
			get
			{
				var s = CstAppEngine.Instance.Settings.GetValue(SettingsNames.HttpDownloadServers);
				return s == null ? new string[0] : s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
			}
		}

		/// <summary>
		/// bits per second per downloading thread
		/// </summary>
		public float BandwidthPerThread { get; set; } = 8 * 1048576f;
		public int MaxThreadsCount { get; set; } = 200;

		int? _setMinThreadsCount;
		public int MinThreadsCount
		{
			get { return _setMinThreadsCount ?? (CstAppEngine.Instance.SelectedTestMode_CustomServers ? 1 : 4); }
			set { _setMinThreadsCount = value; }
		}

		public int SocketReceiveBufferSize
		{
			get
			{
				// a small buffer keeps low limits smooth on a LAN server, as the upload send buffer does
				if (CstAppEngine.Instance.SelectedTestMode_CustomServers && CstAppEngine.Instance.RxBandwidthLimitForTcpTestsMbps < 0.4)
					return 1024;
				return 1024 * 16;
			}
		}

		public static readonly TimeSpan ActualDownloadBandwidthAveragingTime = TimeSpan.FromSeconds(3);
		public static readonly uint ActualDownloadBandwidthAveragingTime32 = (uint)ActualDownloadBandwidthAveragingTime.Ticks;
		public static readonly TimeSpan MaxInitializationTime = TimeSpan.FromSeconds(10);
	}
}
