using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SeldaLix.AppEngine;

namespace SeldaLix.HttpTests
{
	public class HttpScannerConfiguration
	{
	}

	/// <summary>
	/// Checks the download URLs once each (TCP connect to the host) and logs which ones answer; nothing in the
	/// test modes starts it (RunHttpScanner).
	/// </summary>
	public class HttpScanner : IDisposable
	{
		bool _disposing;

		public HttpScanner()
		{
			var urls = CstAppEngine.Instance.HttpDownloadTesterConfiguration.Servers ?? HttpDownloadTesterConfiguration.DefaultServers;
			new Thread(() =>
			{
				foreach (var url in urls.Select(x => new Uri(x)))
				{
					if (_disposing) return;
					try
					{
						using (var c = new TcpClient())
							CstAppEngine.Instance.WriteToLog_higherLevelDetail("scan", url + (c.ConnectAsync(url.Host, url.Port).Wait(3000) ? " answers" : " does not answer"));
					}
					catch (Exception exc) { CstAppEngine.Instance.WriteToLog_higherLevelDetail("scan", url + ": " + exc.Message); }
				}
			}) { IsBackground = true, Name = "http scanner" }.Start();
		}

		public void Dispose()
		{
			_disposing = true;
		}
	}
}
