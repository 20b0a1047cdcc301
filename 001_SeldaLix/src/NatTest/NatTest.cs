using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SeldaLix.AppEngine;
using SeldaLix.SUBT;
using SeldaLix.Vision;

namespace SeldaLix.NatTest
{
	public class NatBehaviour
	{
		/// <summary>
		/// the router kept the same public port for every coordinator ("cone"); otherwise "symmetric"
		/// </summary>
		public bool PortsMappingIsStatic_ShortTerm;
	}

	public class NatTestResult
	{
		public IPAddress LocalPublicIpAddress;
		/// <summary>
		/// null when fewer than two coordinators answered
		/// </summary>
		public NatBehaviour NatBehaviour;
	}

	/// <summary>
	/// Asks the coordinators from one local UDP socket how they see this socket's endpoint: that gives the public
	/// IP, and whether the public port is the same towards every coordinator.
	/// </summary>
	public static class NatTest
	{
		static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5), RetransmissionInterval = TimeSpan.FromMilliseconds(300);

		public static async Task<NatTestResult> Test(StoppableAsyncTest sat, IPEndPoint[] coordinators, VisionChannel visionChannel)
		{
			var targets = coordinators.Distinct().ToArray();
			var responses = new Dictionary<IPEndPoint, IPEndPoint>();
			var requestId = (uint)new Random().Next();
			var request = SubtEngine.EncodeNatTestRequest(requestId);
			using (var udp = new UdpClient(0))
			{
				var sw = Stopwatch.StartNew();
				var receiveTask = udp.ReceiveAsync();
				while (!sat.IsStopped && sw.Elapsed < Timeout && responses.Count < targets.Length)
				{
					foreach (var t in targets.Where(x => !responses.ContainsKey(x))) udp.Send(request, request.Length, t);
					var delay = Task.Delay(RetransmissionInterval);
					while (await Task.WhenAny(receiveTask, delay) == receiveTask)
					{
						if (receiveTask.Status == TaskStatus.RanToCompletion)
						{
							var ep = SubtEngine.DecodeNatTestResponse(receiveTask.Result.Buffer, requestId);
							if (ep != null) responses[receiveTask.Result.RemoteEndPoint] = ep;
						}
						receiveTask = udp.ReceiveAsync();
					}
				}
				if (responses.Count == 0) throw new TimeoutException("NAT test: no response from " + string.Join(", ", targets.Select(x => x.ToString())));
				if (visionChannel.GetAttentionTo("nat") <= AttentionLevel.higherLevelDetail)
					visionChannel.Emit("nat", AttentionLevel.higherLevelDetail, "NAT test: " + string.Join(", ", responses.Select(x => x.Key + " sees " + x.Value)));
				return new NatTestResult
				{
					LocalPublicIpAddress = responses.Values.First().Address,
					NatBehaviour = responses.Count < 2 ? null : new NatBehaviour { PortsMappingIsStatic_ShortTerm = responses.Values.Select(x => x.Port).Distinct().Count() == 1 },
				};
			}
		}
	}
}
