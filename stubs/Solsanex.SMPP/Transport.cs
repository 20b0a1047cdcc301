// Stand-in for the SMPP library's transport: socket/TLS stream, client connection options and the PROXY protocol (v1/v2) header parser.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
	public class SslConnectionOptions
	{
		public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.Tls12;
		public RemoteCertificateValidationCallback ValidateCertificate { get; set; }
	}

	public class SmppClientConnectionOptions : SmppConnectionOptions
	{
		public EndPoint RemoteEndPoint { get; set; }
		public EndPoint LocalEndPoint { get; set; }
		public X509CertificateCollection ClientCertificates { get; } = new X509CertificateCollection();
		public int? SendBufferSize { get; set; }
		public int? ReceiveBufferSize { get; set; }
		internal Func<Task<ISmppStream>> OnCreateSmppStream { get; set; }
	}

	/// <summary>The socket's network stream, or a TLS stream over it after authentication.</summary>
	internal class SmppStream : ISmppStream
	{
		private readonly Socket _socket;
		private Stream _stream;
		private SslStream _ssl;

		public EndPoint LocalEndPoint { get; }
		public EndPoint RemoteEndPoint { get; }
		public X509Certificate RemoteCertificate => _ssl?.RemoteCertificate;

		public int SendBufferSize
		{
			get => _socket.SendBufferSize;
			set => _socket.SendBufferSize = value;
		}

		public int ReceiveBufferSize
		{
			get => _socket.ReceiveBufferSize;
			set => _socket.ReceiveBufferSize = value;
		}

		public SmppStream(Socket socket)
		{
			_socket = socket;
			_stream = new NetworkStream(socket, true);
			LocalEndPoint = socket.LocalEndPoint;
			RemoteEndPoint = socket.RemoteEndPoint;
		}

		public async Task AuthenticateAsServerAsync(X509Certificate certificate, bool clientCertificateRequired, SslConnectionOptions options)
		{
			_ssl = new SslStream(_stream, false, options?.ValidateCertificate);
			await _ssl.AuthenticateAsServerAsync(certificate, clientCertificateRequired, options?.EnabledSslProtocols ?? SslProtocols.Tls12, false).ConfigureAwait(false);
			_stream = _ssl;
		}

		public async Task AuthenticateAsClientAsync(string serverName, X509CertificateCollection certificates, SslConnectionOptions options)
		{
			_ssl = new SslStream(_stream, false, options?.ValidateCertificate);
			await _ssl.AuthenticateAsClientAsync(serverName, certificates, options?.EnabledSslProtocols ?? SslProtocols.Tls12, false).ConfigureAwait(false);
			_stream = _ssl;
		}

		public Task<int> ReadAsync(ArraySegment<byte> buffer, CancellationToken token) => _stream.ReadAsync(buffer.Array, buffer.Offset, buffer.Count, token);

		public Task WriteAsync(ArraySegment<byte> buffer, CancellationToken token) => _stream.WriteAsync(buffer.Array, buffer.Offset, buffer.Count, token);

		public void Close()
		{
			try { _socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
			_stream.Close();
			_socket.Close();
		}

		public void Dispose() => Close();
	}

	/// <summary>Addresses that a PROXY protocol header reported.</summary>
	public class ProxyEndpoint
	{
		public EndPoint Source { get; }
		public EndPoint Destination { get; }

		public ProxyEndpoint(EndPoint source, EndPoint destination)
		{
			Source = source;
			Destination = destination;
		}

		public override string ToString() => $"{Source} => {Destination}";
	}

	/// <summary>Parses the HAProxy PROXY protocol header (text v1, binary v2) at the start of a connection.</summary>
	internal static class ProxyProtocolParser
	{
		internal class ProxyProtocolHeader
		{
			public IPEndPoint SourceEndpoint { get; set; }
			public IPEndPoint DestinationEndpoint { get; set; }
		}

		internal static class Constants
		{
			internal static class Version1 { public static readonly byte[] IntroSequence = Encoding.ASCII.GetBytes("PROXY "); }
			internal static class Version2 { public static readonly byte[] IntroSequence = { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A }; }
		}

		/// <summary>"PROXY TCP4|TCP6 src dst srcport dstport\r\n" or "PROXY UNKNOWN ...\r\n".</summary>
		public static ProxyProtocolHeader ParseV1Header(BufferReader reader)
		{
			var line = new StringBuilder();
			for (byte b; (b = reader.ReadByte()) != (byte)'\n'; )
				line.Append((char)b);
			var parts = line.ToString().TrimEnd('\r').Split(' ');
			if (parts.Length < 6 || parts[1] == "UNKNOWN")
				return null;
			return new ProxyProtocolHeader
			{
				SourceEndpoint = new IPEndPoint(IPAddress.Parse(parts[2]), int.Parse(parts[4])),
				DestinationEndpoint = new IPEndPoint(IPAddress.Parse(parts[3]), int.Parse(parts[5]))
			};
		}

		/// <summary>Signature, version/command, family/protocol, length, then the addresses.</summary>
		public static ProxyProtocolHeader ParseV2Header(BufferReader reader)
		{
			reader.ReadBytes(Constants.Version2.IntroSequence.Length);
			byte versionCommand = reader.ReadByte();
			byte family = reader.ReadByte();
			var body = reader.ReadBytes(reader.ReadUShort());
			int size = (family >> 4) == 1 ? 4 : (family >> 4) == 2 ? 16 : 0;
			if ((versionCommand & 0x0F) != 1 || size == 0 || body.Length < 2 * size + 4)
				return null;
			IPAddress Address(int offset) { var a = new byte[size]; Array.Copy(body, offset, a, 0, size); return new IPAddress(a); }
			return new ProxyProtocolHeader
			{
				SourceEndpoint = new IPEndPoint(Address(0), BufferReader.ReadShort(body, 2 * size)),
				DestinationEndpoint = new IPEndPoint(Address(size), BufferReader.ReadShort(body, 2 * size + 2))
			};
		}
	}
}
