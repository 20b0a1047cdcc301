/*
 * Holds upload-test settings, some fixed and some worked out on each read from the shared app
 * engine's test mode and bandwidth limit.
 */
using System.Linq;
using SeldaLix.AppEngine;

namespace SeldaLix.HttpTests
{
	public partial class HttpUploadTesterConfiguration
	{
		public HttpUploadServerInfo[] Servers;

		public HttpUploadServerInfo[] UrlsSorted
		{
			get
			{
				// Builds a new sorted copy on every read, ordered by each URL's string form, and
				// leaves Servers unchanged.
				return Servers.OrderBy(x => x.Url.ToString()).ToArray();
			}
		}

		public int SocketSendBufferSize
		{
			get
			{
				// In custom-server mode with a receive limit under 0.4 Mbps, the buffer shrinks
				// from 16384 to 1024 bytes.
				if (CstAppEngine.Instance.SelectedTestMode_CustomServers && CstAppEngine.Instance.RxBandwidthLimitForTcpTestsMbps < 0.4)
					return 1024;

				return 1024 * 16;
			}
		}

		public int MaxThreadsCount { get; set; } = 200;

		int? _setMinThreadsCount;
		public int MinThreadsCount
		{
			// A value set through the setter wins; otherwise the default is 1 in custom-server
			// mode and 4 otherwise.
			get { return _setMinThreadsCount ?? (CstAppEngine.Instance.SelectedTestMode_CustomServers ? 1 : 4); }
			set { _setMinThreadsCount = value; }
		}

		/// <summary>
		/// Evaluates to 1048576 (8 * 1048576 / 8).
		/// </summary>
		public float BandwidthPerThread { get; set; } = 8 * 1048576 / 8f;
		public const int MaxGetBodySize = 1 * 1000000;
		public const int SleepTimeMs = 0;
	}
}
