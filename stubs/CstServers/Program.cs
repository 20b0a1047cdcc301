// Console start of the stand-ins for the servers of the Continuous Speed Test engine (001):
//   mono CstServers.exe [CenterPort 15400] [SubtCoordinatorsPort 10000] [HttpPort 8080]
// (the ports of 001's SeldaLix.ContinuousSpeedTest.cfg); runs until Enter or Ctrl+C.
using System;
using System.Threading;

namespace CstServers
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int Arg(string name, int def)
			{
				var i = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
				return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : def;
			}
			using (var center = new CcpCenterStub(Arg("CenterPort", 15400)) { RequestRawMeasurements = true })
			using (var coordinators = new SubtCoordinatorsStub(Arg("SubtCoordinatorsPort", 10000)))
			using (var site = new HttpSiteStub(Arg("HttpPort", 8080)))
			{
				Console.WriteLine($"CCP center on 127.0.0.1:{center.Port} (udp), SUBT coordinators on UDP ports {coordinators.FirstPort}..{coordinators.FirstPort + SubtCoordinatorsStub.PortsCount - 1}, HTTP site on 127.0.0.1:{site.Port}");
				var stop = new ManualResetEventSlim();
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				new Thread(() => { if (Console.In.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
				while (!stop.Wait(5000))
					Console.WriteLine($"center: {center.Hellos.Count} hellos, {center.PingsReceived} pings, {center.RawMeasurements.Count} raw measurements; coordinators: {coordinators.ConnectedPeersCount} peers; site: {site.BytesSent} bytes sent, {site.BytesReceived} received");
			}
			return 0;
		}
	}
}
