// Stands in for the SUBT coordinators coordinator1..4.example (UDP ports 10000..10007) that the engine's
// mode 2 streams to and that the NAT test asks: runs the engine's own coordinator / shared-passive role
// (SubtEngine, as the "own server as server" mode does) on eight consecutive UDP ports of this machine.
using System;
using System.Net.Sockets;
using SeldaLix.SUBT;

namespace CstServers
{
	public class SubtCoordinatorsStub : IDisposable
	{
		public const int PortsCount = 8;
		readonly SubtEngine _engine;

		/// <param name="firstPort">null: a free range is looked for</param>
		public SubtCoordinatorsStub(int? firstPort = null)
		{
			var rnd = new Random();
			for (int attempt = 0; ; attempt++)
			{
				var port = firstPort ?? rnd.Next(20000, 60000);
				try
				{
					_engine = new SubtEngine(new SubtEngineConfiguration
					{
						RoleAsCoordinator = true,
						RoleAsSharedPassive = true,
						LocalUdpPortRangeStart = (ushort)port,
						SocketsCount = PortsCount,
					}, null);
					FirstPort = port;
					return;
				}
				catch (SocketException) when (firstPort == null && attempt < 20)
				{
				}
			}
		}

		public int FirstPort { get; }
		public int ConnectedPeersCount => _engine.ConnectedPeersCount;

		public void Dispose()
		{
			_engine.Dispose();
		}
	}
}
