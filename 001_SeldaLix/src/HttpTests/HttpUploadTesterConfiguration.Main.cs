using System;
using System.Linq;
using SeldaLix.AppEngine;

namespace SeldaLix.HttpTests
{
	public partial class HttpUploadTesterConfiguration
	{
		/// <summary>
		/// The third-party upload URLs: setting HttpUploadServers, URLs separated by ';', each taking up to 100 MB.
		/// There is no built-in list.
		/// </summary>
		public static HttpUploadServerInfo[] DefaultServers
		{
			get
			{
				var s = CstAppEngine.Instance.Settings.GetValue(SettingsNames.HttpUploadServers);
				return s == null ? new HttpUploadServerInfo[0] : s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(x => new HttpUploadServerInfo(x.Trim(), 100 * 1000 * 1000, false)).ToArray();
			}
		}

		public static readonly TimeSpan ActualUploadBandwidthAveragingTime = TimeSpan.FromSeconds(3);
		public static readonly uint ActualUploadBandwidthAveragingTime32 = (uint)ActualUploadBandwidthAveragingTime.Ticks;
		public static readonly TimeSpan MaxInitializationTime = TimeSpan.FromSeconds(10);
	}

	/// <summary>
	/// An URL that accepts uploads of up to MaxBytes in one request (POST, or PUT when usePut).
	/// </summary>
	public class HttpUploadServerInfo
	{
		public Uri Url { get; }
		public int MaxBytes { get; }
		public bool UsePut { get; }

		public HttpUploadServerInfo(string url, int maxBytes, bool usePut)
		{
			Url = new Uri(url);
			MaxBytes = maxBytes;
			UsePut = usePut;
		}

		public override string ToString() { return Url.ToString(); }
	}
}
