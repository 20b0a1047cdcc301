// Stands in for the CCP "center" servers (c1/c2.center.example:15400) that the Continuous Speed Test
// engine's CcpClient reports to: answers hello (optionally redirecting, optionally asking for raw
// measurement reports), ping and bye, acknowledges and keeps raw measurement reports, and can itself
// ping a client or send it a bye. Wire format: the packet classes of 001_SeldaLix/src/CCP.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SeldaLix.AppEngine;
using SeldaLix.CCP;

namespace CstServers
{
	public class CcpCenterStub : IDisposable
	{
		readonly UdpClient _udp;
		readonly Thread _thread;
		bool _disposing;
		int _requestId;

		public CcpCenterStub(int port = 0)
		{
			_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
			_thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "CCP center stub" };
			_thread.Start();
		}

		public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
		/// <summary>
		/// the hello response asks for raw measurement reports
		/// </summary>
		public bool RequestRawMeasurements { get; set; }
		/// <summary>
		/// when set, hello is answered with UseAnotherServer and this endpoint
		/// </summary>
		public IPEndPoint RedirectTo { get; set; }

		public List<(IPEndPoint, CcpHelloRequestPacket)> Hellos { get; } = new List<(IPEndPoint, CcpHelloRequestPacket)>();
		public List<Measurement> RawMeasurements { get; } = new List<Measurement>();
		public int PingsReceived, ByesReceived, ResponsesReceived;

		void ReceiveLoop()
		{
			IPEndPoint remote = null;
			while (!_disposing)
			{
				try
				{
					var data = _udp.Receive(ref remote);
					byte[] response = null;
					switch ((PacketTypes)data[0])
					{
						case PacketTypes.CcpHelloRequest:
							var hello = CcpHelloRequestPacket.Decode(data);
							lock (Hellos) Hellos.Add((remote, hello));
							response = new CcpHelloResponsePacket
							{
								RequestRawMeasurements = RequestRawMeasurements,
								ResponseCode = RedirectTo == null ? CcpServerResponseCode.OK_continueWithThisServer : CcpServerResponseCode.UseAnotherServer,
								RedirectToServerEP = RedirectTo,
							}.Encode();
							break;
						case PacketTypes.CcpPing:
							CcpPingPacket.Decode(data);
							Interlocked.Increment(ref PingsReceived);
							response = new CcpPongPacket().Encode();
							break;
						case PacketTypes.CcpByeRequest:
							CcpByeRequestPacket.Decode(data);
							Interlocked.Increment(ref ByesReceived);
							response = new CcpByeResponsePacket().Encode();
							break;
						case PacketTypes.CcpRawMeasurementReport:
							var report = CcpRawMeasurementReportPacket.Decode(data);
							lock (RawMeasurements) RawMeasurements.Add(report.Measurement);
							response = new CcpRawMeasurementReportAckPacket().Encode();
							break;
						default:
							if ((data[0] & (byte)PacketTypes.ResponseIndicatorBit) != 0) Interlocked.Increment(ref ResponsesReceived);
							break;
					}
					if (response != null)
					{
						// the response carries the request's id
						response[1] = data[1];
						response[2] = data[2];
						_udp.Send(response, response.Length, remote);
					}
				}
				catch (Exception exc)
				{
					if (!_disposing) Console.Error.WriteLine("CCP center stub: " + exc.Message);
				}
			}
		}

		/// <summary>
		/// a server-initiated ping; the client's pong counts in ResponsesReceived
		/// </summary>
		public void SendPing(IPEndPoint client) { Send(client, new CcpPingPacket().Encode()); }
		public void SendBye(IPEndPoint client, IPEndPoint redirectTo) { Send(client, new CcpByeRequestPacket { RedirectToServerEP = redirectTo }.Encode()); }
		void Send(IPEndPoint client, byte[] packet)
		{
			var id = Interlocked.Increment(ref _requestId);
			packet[1] = (byte)id;
			packet[2] = (byte)(id >> 8);
			_udp.Send(packet, packet.Length, client);
		}

		public void Dispose()
		{
			_disposing = true;
			_udp.Close();
			_thread.Join();
		}
	}
}
