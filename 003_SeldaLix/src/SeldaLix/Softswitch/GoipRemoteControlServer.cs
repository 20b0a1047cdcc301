/*
 * Relays HTTP between local clients and the web servers of GoIP gateways that dial in. Gateways
 * connect to LocalPort over TCP, each stream RC4-encrypted with EncryptionKey, and announce
 * themselves with a "RADMIN: <id>" line. The id is matched to a GatewayViewModel by RcsId and gets
 * one HttpChannel, which listens on its own local port and pools every connection announced with
 * that id. Bytes from a browser on that port, or requests built by RequestGateway_Get and
 * RequestGateway_Post, are encrypted and sent over a free pooled connection, and the decrypted
 * reply flows back the same way. OnTimer1S force-closes every accepted socket after ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch {
	/// <summary>
	/// All listening starts in the constructor and Dispose stops it. The gateway side, the browser
	/// side and the timer share _acceptedSockets and _channels, which are locked on the collection
	/// itself when written.
	/// </summary>
	public class GoipRemoteControlServer {
		private Socket _listener;
		/// <summary>
		/// Every socket accepted here or by any HttpChannel, with its accept time, so OnTimer1S can
		/// force-close it after ten minutes.
		/// </summary>
		private readonly List<AcceptedSocket> _acceptedSockets = new List<AcceptedSocket>();
		/// <summary>
		/// One HttpChannel per gateway id from the RADMIN line; nothing here removes one, so later
		/// connections from the same id join the existing channel's pool.
		/// </summary>
		private readonly Dictionary<string, HttpChannel> _channels = new Dictionary<string, HttpChannel>();
		/// <summary>
		/// Next port to try for a new channel's browser listener, kept from MinLocalPortForBrowser
		/// up to but not including MaxLocalPortForBrowser.
		/// </summary>
		private int _channelsPortCounter;


		/// <summary>
		/// Does nothing unless SIM management is enabled in ProductInfo, leaving Enable false and
		/// no socket open.
		/// </summary>
		public GoipRemoteControlServer() {
			if (ProductInfo.EnableSimManagement) {
				Enable = true;
				LocalPort = StaticObjects.GetSettingsIntValue(SettingsNames.GoipRcsPort, 7150);
				LocalAddress = IPAddress.Any;
				// An empty setting keeps IPAddress.Any; a non-empty one must parse as an IP
				// address or Parse throws out of the constructor.
				string localAddressString = StaticObjects.GetSettingsStringValue(SettingsNames.GoipRcsAddress);
				Logs.WriteToLog(LogModule.ssk, null, LogLevel.Debug, "starting GoIP RCS at {0}:{1}", localAddressString, LocalPort);
				if (!string.IsNullOrEmpty(localAddressString)) {
					LocalAddress = IPAddress.Parse(localAddressString);
				}
				// Browser ports sit at a fixed offset from LocalPort: with the default 7150 the
				// range is 27150 to 29150.
				MinLocalPortForBrowser = 20000 + LocalPort;
				MaxLocalPortForBrowser = 22000 + LocalPort;
				PingAndReceiveSmsPeriodS = 60;
				_channelsPortCounter = MinLocalPortForBrowser;
				EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
				// Runs last because the accept callback may fire at once and needs the key and
				// port range set above.
				StartListening();
			}
		}


		/// <summary>
		/// Gets whether Dispose() was called. I use this value to stop other functions
		/// while the object is disposing.
		/// </summary>
		public bool StartedDisposing { get; private set; }


		/// <summary>
		/// Stops gateway accepts, then every browser listener and pooled gateway connection; each
		/// stage has its own try, so a failure in the first still lets the channels close.
		/// </summary>
		public void Dispose() {
			try {
				// Set first so any thread waiting in FindFreeGatewaySocket stops waiting and
				// throws.
				StartedDisposing = true;

				if (_listener != null) {
					// https://msdn.microsoft.com/en-us/library/system.net.sockets.socket.disconnect(v=vs.110).aspx
					// Disconnects any existing connections and then closes the socket.
					// Normal closure of the socket consists of calling Close
					// or Shutdown followed by Close. 
					try {
						_listener.Disconnect(false);
					} catch (SocketException) {
					}

					// Closing the listener makes the pending accept callback fail with
					// ObjectDisposedException, which BeginAccept swallows, ending the accept loop.
					_listener.Close();
					_listener.Dispose();
				}
			} catch (Exception exc) {
				Logs.OnException(exc, null, "disposing GoipRemoteControlServer 1");
			}


			try {
				foreach (HttpChannel httpChannel in _channels.Values.ToList()) {
					httpChannel.Dispose();
				}
			} catch (Exception exc) {
				Logs.OnException(exc, null, "disposing GoipRemoteControlServer 2");
			}
		}


		/// <summary>
		/// Any tracked socket accepted more than ten minutes ago is closed and dropped, whether it
		/// belongs to a gateway or a browser and whether or not it is still in use.
		/// </summary>
		public void OnTimer1S() {
			DateTime removeOlderThan = MainViewModel.Instance.DateTimeNowNonInterrupted.AddMinutes(-10);
			lock (_acceptedSockets) {
				// Iterates a copy because entries are removed inside the loop.
				foreach (AcceptedSocket acceptedSocket in _acceptedSockets.ToList()) {
					if (acceptedSocket.WhenAccepted < removeOlderThan) {
						try {
							// Linger on with a zero timeout makes Close reset the connection at
							// once and discard unsent data.
							acceptedSocket.Socket.LingerState = new LingerOption(true, 0);
							acceptedSocket.Socket.Close();
							acceptedSocket.Socket.Dispose();
						} catch {
						}
						// Removed even if closing threw, so a broken entry is not retried every
						// second.
						_acceptedSockets.Remove(acceptedSocket);
					}
				}
			}
		}


		public bool Enable { get; set; }

		/// <summary>
		/// GoIP gateways connect to this port
		/// </summary>
		public int LocalPort { get; set; }

		/// <summary>
		/// GoIP gateways connect to this address
		/// </summary>
		public IPAddress LocalAddress { get; set; }


		public string EncryptionKey { get; set; }


		/// <summary>
		/// Recomputed on every use, so each RC4Context built from it starts from the key and not
		/// from shared state.
		/// </summary>
		private byte[] EncryptionKeyData {
			get { return Encoding.ASCII.GetBytes(EncryptionKey); }
		}


		/// <summary>
		/// GoIP gateway channel from GoIP-newlink allocates this port for its HTTP client.
		/// We do not use a static port here because we have a number of GoIP gateways...
		/// </summary>
		public int MinLocalPortForBrowser { get; set; }

		/// <summary>
		/// GoIP gateway channel from GoIP-newlink allocates this port for its HTTP client.
		/// We do not use a static port here because we have a number of GoIP gateways...
		/// </summary>
		public int MaxLocalPortForBrowser { get; set; }


		/// <summary>
		/// period for ping and receive messages.
		/// </summary>
		public int PingAndReceiveSmsPeriodS { get; set; }


		#region Interaction with gateways

		/// <summary>
		/// Binds an IPv4 TCP listener with a backlog of 100 and starts the accept loop; a bind
		/// failure is only logged, and the server then accepts nothing.
		/// </summary>
		private void StartListening() {
			try {
				_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				_listener.Bind(new IPEndPoint(LocalAddress, LocalPort));
				_listener.Listen(100);
				BeginAccept();
			} catch (Exception exc) {
				Logs.OnException(exc, null, "creating GoipRemoteControlServer");
			}
		}


		/// <summary>
		/// Called for gateway and browser sockets alike, timestamping them for the sweep in
		/// OnTimer1S.
		/// </summary>
		public void OnAcceptedSocket(Socket acceptedSocket) {
			lock (_acceptedSockets) {
				_acceptedSockets.Add(new AcceptedSocket {
					Socket = acceptedSocket,
					WhenAccepted = MainViewModel.Instance.DateTimeNowNonInterrupted
				});
			}
		}

		private class AcceptedSocket {
			public Socket Socket;
			public DateTime WhenAccepted;
			public bool StartedDisconnect;
		}


		/// <summary>
		/// Accept loop: each callback handles one connection and then re-arms, so an error on one
		/// connection is logged without stopping later accepts.
		/// </summary>
		private void BeginAccept() {
			try {

				_listener.BeginAccept(ar => {

					try {
						Socket acceptedSocket = _listener.EndAccept(ar);
						OnAcceptedSocket(acceptedSocket);
						// Each gateway connection starts a fresh RC4 stream from the key; this
						// context keeps decrypting that connection's later bytes.
						BeginReceive(acceptedSocket, new RC4Context(EncryptionKeyData));
					} catch (ObjectDisposedException) {
					} catch (Exception exc) {
						Logs.OnException(exc, null, "accepting rcs socket");
					}

					// Re-armed outside the try so the loop survives any failure; once the listener
					// is disposed this call throws ObjectDisposedException and the loop ends.
					BeginAccept();

				}, null);

			} catch (ObjectDisposedException) {
			} catch (Exception exc) {
				Logs.OnException(exc, null, "accepting rcs socket");
			}
		}

		/// <summary>
		/// Reads only the first chunk of a new gateway connection, at most 1024 bytes, to decide
		/// what it is; an empty read does nothing more here.
		/// </summary>
		private void BeginReceive(Socket acceptedSocket, RC4Context rc4Context) {
			byte[] buffer = new byte[1024];
			acceptedSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ar => {
				try {
					int read = acceptedSocket.EndReceive(ar);
					if (read > 0) {
						// ToArray runs the lazy RC4 enumeration now, so the stream advances by
						// exactly read bytes before rc4Context is handed on.
						byte[] receivedUnencrypted = rc4Context.EncryptOrDecrypt(buffer, read).ToArray();
						string din = Encoding.ASCII.GetString(receivedUnencrypted);
						if (Logs.LogLevel_flag_debug && !din.StartsWith("TELNET"))
							Logs.WriteToLog(LogModule.sim, null, LogLevel.Debug, "remote control server received from GoIP: {0}", din);
						// The first chunk must be the RADMIN line; any other message ends the
						// connection.
						if (din.StartsWith("RADMIN: ")) {
							// The id is everything after the prefix with whitespace trimmed, e.g.
							// "RADMIN: gw7\n" gives "gw7".
							string gatewayId = din.Substring("RADMIN: ".Length).Trim();
							HttpChannel httpChannel;
							lock (_channels) {
								// Lookup, port choice and channel creation share the _channels
								// lock, so two connections with the same id cannot create two
								// channels or take the same port.
								if (!_channels.TryGetValue(gatewayId, out httpChannel)) {
									GatewayViewModel gateway = MainViewModel.Instance.Gateways.GatewaysForAllTenants.FirstOrDefault(x => x.RcsId == gatewayId);
									// An id matching no gateway's RcsId is refused by closing the
									// socket.
									if (gateway == null) {
										acceptedSocket.Close();
										return;
									}
									// The first connection for an id fixes the channel's gateway
									// IP and browser port; the gateway view model keeps a
									// reference to the channel.
									httpChannel = new HttpChannel(acceptedSocket, gateway, this, GetFreeLocalHttpPortForChannel(), LocalAddress);
									gateway.GoipHttpChannel = httpChannel;
									_channels.Add(gatewayId, httpChannel);
								}
							}
							// The connection joins the channel pool: incoming bytes keep using
							// rc4Context, which already consumed the RADMIN line, while outgoing
							// bytes start a new key stream.
							httpChannel.BeginReceiveFromGateway(
								new GatewaySocketContext(rc4Context, new RC4Context(EncryptionKeyData), acceptedSocket));
						} else {
							// pong message doesn't start with RADMIN
							acceptedSocket.Close();
						}
					}
				} catch (Exception exc) {
					if (exc is SocketException)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive data from GoIP gateway: {0}", exc.Message);
					else if (exc is ObjectDisposedException)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive data from GoIP gateway: {0}", exc.Message);
					else
						Logs.OnException(exc);
				}
			}, null);
		}

		/// <summary>
		/// Scans forward from _channelsPortCounter past ports held by existing channels, wrapping
		/// to the minimum before reaching MaxLocalPortForBrowser. With channels on 27150 and 27151
		/// and the counter at 27150, it returns 27152. The counter is not moved past the returned
		/// port; the next call steps over it only because the new channel then holds it. Called
		/// under the _channels lock.
		/// </summary>
		private int GetFreeLocalHttpPortForChannel() {
			int counter = 0;
			while (_channels.Values.Any(x => x.LocalHttpPort == _channelsPortCounter)) {
				_channelsPortCounter++;
				if (_channelsPortCounter >= MaxLocalPortForBrowser) {
					_channelsPortCounter = MinLocalPortForBrowser;
				}
				// Gives up after more than one full pass over the range; the exception reaches the
				// receive callback's handler and is logged, and no channel is created.
				if (counter++ > MaxLocalPortForBrowser - MinLocalPortForBrowser) {
					throw new Exception("no free local HTTP ports for remote control server HTTP proxy");
				}
			}
			return _channelsPortCounter;
		}

		#endregion


		#region http channels to GoIP gateways

		/// <summary>
		/// Per-gateway bridge: listens for browsers on LocalHttpPort and holds a pool of encrypted
		/// gateway connections. Each pooled connection serves one requester at a time, a browser
		/// socket or a response delegate, and the end of a reply is detected when the gateway
		/// closes that connection.
		/// </summary>
		public class HttpChannel {
			public string GatewayIpAddress { get; private set; }

			private Socket _browserListener;

			public int LocalHttpPort { get; set; }

			public IPAddress LocalAddress { get; set; }

			private readonly string _name;

			public override string ToString() {
				return _name;
			}


			public GatewayViewModel Gateway { get; private set; }
			public GoipRemoteControlServer RemoteControlServer { get; private set; }

			/// <summary>
			/// Starts listening for browsers at once, so the port must be free; a bind failure is
			/// logged and the channel exists without a browser listener.
			/// </summary>
			public HttpChannel(
				Socket acceptedSocketFromGateway,
				GatewayViewModel gateway,
				GoipRemoteControlServer remoteControlServer,
				int localHttpPort,
				IPAddress localAddress) {
				Gateway = gateway;
				LocalHttpPort = localHttpPort;
				LocalAddress = localAddress;
				RemoteControlServer = remoteControlServer;
				_name = string.Format("httpch{0}{1}", LocalHttpPort, gateway);
				// Taken from the connection that created the channel.
				GatewayIpAddress = ((IPEndPoint)acceptedSocketFromGateway.RemoteEndPoint).Address.ToString();
				StartListeningBrowser();
			}

			/// <summary>
			/// The pool is copied first because closing a connection makes its receive callback
			/// remove it from the set.
			/// </summary>
			public void Dispose() {
				try {
					try {
						_browserListener.Disconnect(false);
					} catch (SocketException) {
					}
					_browserListener.Close();
					_browserListener.Dispose();
				} catch (Exception exc) {
					Logs.OnException(exc, null, "disposing GoipRemoteControlServer.HttpChannel 1");
				}

				try {
					foreach (GatewaySocketContext gatewaySocket in _gatewaySockets.ToList()) {
						gatewaySocket.Dispose();
					}
				} catch (Exception exc) {
					Logs.OnException(exc, null, "disposing GoipRemoteControlServer.HttpChannel 2");
				}
			}

			/// <summary>
			/// Browser connects to this socket
			/// </summary>
			private void StartListeningBrowser() {
				try {
					_browserListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

					// Binds to the server's LocalAddress, so browsers reach the channel on the
					// same interface as gateways.
					_browserListener.Bind(new IPEndPoint(LocalAddress, LocalHttpPort));
					_browserListener.Listen(100);
					BeginAcceptFromBrowser();
				} catch (Exception exc) {
					Logs.OnException(exc, null, "creating GoipRemoteControlServer HTTP socket for browser 1");
				}
			}

			private void BeginAcceptFromBrowser() {
				try {
					_browserListener.
					BeginAccept(ar => {
						try {
							Socket acceptedBrowserSocket = _browserListener.EndAccept(ar);
							// Registering with the server puts browser sockets under the same
							// ten-minute forced close as gateway sockets.
							RemoteControlServer.OnAcceptedSocket(acceptedBrowserSocket);
							BeginReceiveFromBrowser(acceptedBrowserSocket);
						} catch (Exception exc) {
							Logs.OnException(exc, null, "creating GoipRemoteControlServer HTTP socket for browser 2");
						}
						// continue accepting browser connections
						BeginAcceptFromBrowser();
					}, null);
				} catch (Exception exc) {
					Logs.OnException(exc, null, "creating GoipRemoteControlServer HTTP socket for browser 24");
				}
			}

			/// <summary>
			/// Open connections from this gateway; added by BeginReceiveFromGateway and removed
			/// when a connection closes or fails, with changes made under a lock on the set.
			/// </summary>
			private readonly HashSet<GatewaySocketContext> _gatewaySockets = new HashSet<GatewaySocketContext>();

			/// <summary>
			/// The first chunk picks a free gateway connection, and the recursive call passes the
			/// chosen one back in, so every later chunk of the same browser connection goes to the
			/// same gateway connection. A zero-byte read means the browser closed, which frees that
			/// gateway connection.
			/// </summary>
			public void BeginReceiveFromBrowser(Socket acceptedBrowserSocket, GatewaySocketContext currentGatewaySocket = null) {
				try {
					byte[] buffer = new byte[4096];

					acceptedBrowserSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ar => {
						try {
							int read = acceptedBrowserSocket.EndReceive(ar);

							if (Logs.LogLevel_flag_debug)
								Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "received {0} bytes from browser ({1})",
									read,
									acceptedBrowserSocket.RemoteEndPoint);

							if (read > 0) {
								// find a free gateway socket and send data to it
								GatewaySocketContext gatewaySocket = currentGatewaySocket ?? FindFreeGatewaySocket();
								// A failed send drops that connection from the pool and another
								// free one is tried; the body runs at most 11 times, for counter
								// values 0 through 10.
								int retryCounter = 0;
								do {
									// Assigning the browser before clearing the delegate replaces
									// FindFreeGatewaySocket's placeholder reservation without the
									// connection ever looking free.
									gatewaySocket.CurrentlyRequestingBrowserSocket = acceptedBrowserSocket;
									gatewaySocket.CurrentlyRequestingDelegate = null;
									if (BeginSendToGateway(gatewaySocket, buffer, read))
										break;
									gatewaySocket = FindFreeGatewaySocket();
								} while (retryCounter++ < 10);
								// The next read is posted once the send has only started, so
								// browser reads and gateway sends overlap.
								BeginReceiveFromBrowser(acceptedBrowserSocket, gatewaySocket);
							} else {
								// finished receiving
								acceptedBrowserSocket.Close();
								if (currentGatewaySocket != null)
									currentGatewaySocket.CurrentlyRequestingBrowserSocket = null;
							}
						} catch (Exception exc) {
							// A pool timeout (ApplicationException) or a disposed socket is
							// expected and logged at debug level; anything else as an error. The
							// gateway connection is released either way.
							LogLevel logLevel = LogLevel.Error;
							if (exc is ObjectDisposedException) logLevel = LogLevel.Debug;
							if (exc is ApplicationException) logLevel = LogLevel.Debug;
							Logs.WriteToLog(LogModule.sim, this, logLevel, "error in BeginReceiveFromBrowser(): {0}", exc);
							if (currentGatewaySocket != null)
								currentGatewaySocket.CurrentlyRequestingBrowserSocket = null;
						}
					}, null);
				} catch (Exception exc) {
					Logs.OnException(exc);
					if (currentGatewaySocket != null)
						currentGatewaySocket.CurrentlyRequestingBrowserSocket = null;
				}
			}

			/// <summary>
			/// Polls the pool every 50 ms for a connection with no browser and no delegate,
			/// reserving it with a no-op delegate while still holding the lock. Throws
			/// ApplicationException after 20 seconds or once the server starts disposing.
			/// </summary>
			private GatewaySocketContext FindFreeGatewaySocket() {
				if (Logs.LogLevel_flag_debug)
					Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, ">> FindFreeGatewaySocket()");
				Stopwatch timeoutTimer = Stopwatch.StartNew();
				while (true) {
					lock (_gatewaySockets) {
						foreach (GatewaySocketContext gatewaySocket in _gatewaySockets) {
							if (gatewaySocket.CurrentlyRequestingBrowserSocket == null
								&& gatewaySocket.CurrentlyRequestingDelegate == null) {
								// reserve the socket until the caller assigns its own requester
								gatewaySocket.CurrentlyRequestingDelegate = data => { };
								if (Logs.LogLevel_flag_debug)
									Logs.WriteToLog(LogModule.sim, null, LogLevel.Debug, "<< FindFreeGatewaySocket() returns {0}", gatewaySocket);
								return gatewaySocket;
							}
						}
					}
					if (timeoutTimer.Elapsed.TotalSeconds > 20 || RemoteControlServer.StartedDisposing)
						throw new ApplicationException("no GoIP gateway socket is available, timeout");
					// Blocks the calling thread, which can be a socket callback thread, between
					// polls.
					Thread.Sleep(50);
				}
			}

			/// <summary>
			/// Returns true once the asynchronous send has started, even though it may still fail
			/// later; false means BeginSend threw. Either failure removes the connection from the
			/// pool.
			/// </summary>
			private bool BeginSendToGateway(GatewaySocketContext gatewaySocket, byte[] data, int count) {
				try {
					if (Logs.LogLevel_flag_debug)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "sending {0} bytes to {1}",
							count,
							gatewaySocket);
					// Encrypted synchronously here, so the RC4 stream advances in the same order
					// as the calls.
					byte[] dataToBeSentToGateway = gatewaySocket.EncryptionContext.EncryptOrDecrypt(data, count).ToArray();
					gatewaySocket.GatewaySocket.BeginSend(dataToBeSentToGateway, 0, dataToBeSentToGateway.Length, SocketFlags.None, ar => {
						try {
							int sent = gatewaySocket.GatewaySocket.EndSend(ar);
							if (Logs.LogLevel_flag_debug) {
								Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "sent {0} bytes to {1}", sent, gatewaySocket);
							}
						} catch (Exception exc) {
							lock (_gatewaySockets) {
								_gatewaySockets.Remove(gatewaySocket);
							}
							Logs.OnException(exc);
						}
					}, null);
					return true;
				} catch (Exception exc) {
					lock (_gatewaySockets) {
						_gatewaySockets.Remove(gatewaySocket);
					}
					Logs.OnException(exc);
					return false;
				}
			}


			/// <summary>
			/// Sends an HTTP/1.0 GET over a pooled connection and blocks until the gateway closes
			/// it, collecting each decrypted chunk through the delegate. Returns everything after
			/// the first blank line, decoded as UTF-8; headers are dropped and the status is not
			/// checked.
			/// </summary>
			public string RequestGateway_Get(string pathAndQuery, string authUser, string authPassword) {
				if (Logs.LogLevel_flag_debug)
					Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "@RequestGateway_Get: finding socket...");

				MemoryStream responseDataStream;
				GatewaySocketContext gatewaySocket;
				int retryCounter = 0;
				do {
					// Each attempt takes a new connection and a new stream, so bytes from a failed
					// attempt never mix into the response.
					gatewaySocket = FindFreeGatewaySocket();
					responseDataStream = new MemoryStream();
					// Replaces the placeholder reservation; BeginSendToBrowserOrDelegate calls it
					// on the receive thread for each chunk.
					gatewaySocket.CurrentlyRequestingDelegate =
						responseData => {
							responseDataStream.Write(responseData, 0, responseData.Length);
						};
					// http.server of GoIP doesn't support "Connection: keep-live"!
					var sb = new StringBuilder();
					sb.AppendFormat("GET {0} HTTP/1.0\r\n", pathAndQuery);
					sb.AppendFormat("Host: {0}\r\n", MainViewModel.Instance.LocalIpAddress);
					// Credentials are "user:password" in ASCII, then Base64; for example "admin:1"
					// becomes "YWRtaW46MQ==".
					sb.AppendFormat("Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.ASCII.GetBytes(authUser + ":" + authPassword)));
					// The gateway ends the connection after the reply, and that close is how the
					// end of the response is detected.
					sb.AppendLine("Connection: close");
					sb.AppendLine();

					var requestPacket = Encoding.ASCII.GetBytes(sb.ToString());

					if (Logs.LogLevel_flag_debug)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "@RequestGateway_Get: requesting gateway...");

					if (BeginSendToGateway(gatewaySocket, requestPacket, requestPacket.Length)) {
						break;
					}
				} while (retryCounter++ < 10);

				// Returns once the gateway has closed this connection; after 120 seconds it throws
				// GoipTimeoutException instead.
				gatewaySocket.WaitForCurrentlyRequestingDelegateFinalEvent();

				// A closed connection that delivered no data also counts as a timeout.
				if (responseDataStream.Length == 0) {
					throw new GoipTimeoutException();
				}

				if (Logs.LogLevel_flag_debug)
					Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "@RequestGateway_Get: ...got response from gateway");
				byte[] bytes = responseDataStream.ToArray();
				// Two adjacent LFs are tried first. In "HTTP/1.0 200 OK\r\n\r\nok" there is \n\r\n
				// but no \n\n, so the CRLF form is used and the body starts 4 bytes after its
				// index, at "ok".
				int startIndex = RequestGateway_BinaryMatch(bytes, Encoding.ASCII.GetBytes("\n\n"));
				if (startIndex == -1) {
					// http.server of our 2800 IMEIx26 doesn't send \n\n at the end of HTTP response, instead, it sends \r\n\r\n
					startIndex = RequestGateway_BinaryMatch(bytes, Encoding.ASCII.GetBytes("\r\n\r\n"));

					if (startIndex == -1) {
						throw new Exception("data start index is not found");
					} else {
						startIndex += 4;
					}
				} else {
					startIndex += 2;
				}
				return Encoding.UTF8.GetString(bytes, startIndex, bytes.Length - startIndex);
			}

			/// <summary>
			/// Same flow as RequestGateway_Get, with a form-encoded body appended after the
			/// headers.
			/// </summary>
			public string RequestGateway_Post(string pathAndQuery, string postData, string authUser, string authPassword) {
				MemoryStream responseDataStream;
				GatewaySocketContext gatewaySocket;
				int retryCounter = 0;
				do {
					gatewaySocket = FindFreeGatewaySocket();
					responseDataStream = new MemoryStream();
					gatewaySocket.CurrentlyRequestingDelegate =
						responseData => {
							responseDataStream.Write(responseData, 0, responseData.Length);
						};
					// http.server of GoIP doesn't support "Connection: keep-live"!
					var sb = new StringBuilder();
					sb.AppendFormat("POST {0} HTTP/1.0\r\n", pathAndQuery);
					sb.AppendFormat("Host: {0}\r\n", MainViewModel.Instance.LocalIpAddress);
					sb.AppendFormat("Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.ASCII.GetBytes(authUser + ":" + authPassword)));
					// Counts characters of postData; for ASCII text this equals its encoded byte
					// count.
					sb.AppendLine("Content-Length: " + postData.Length);
					sb.AppendLine("Content-Type: application/x-www-form-urlencoded");
					sb.AppendLine("Connection: close");
					sb.AppendLine();
					var requestPacket = Encoding.ASCII.GetBytes(sb.ToString() + postData);

					if (BeginSendToGateway(gatewaySocket, requestPacket, requestPacket.Length)) {
						break;
					}
				} while (retryCounter++ < 10);


				gatewaySocket.WaitForCurrentlyRequestingDelegateFinalEvent();

				if (responseDataStream.Length == 0) {
					throw new GoipTimeoutException();
				}

				byte[] bytes = responseDataStream.ToArray();
				int startIndex = RequestGateway_BinaryMatch(bytes, Encoding.ASCII.GetBytes("\n\n"));
				if (startIndex == -1) {
					// http.server of our 2800 IMEIx26 doesn't send \n\n at the end of HTTP response, instead, it sends \r\n\r\n
					startIndex = RequestGateway_BinaryMatch(bytes, Encoding.ASCII.GetBytes("\r\n\r\n"));

					if (startIndex == -1) {
						throw new Exception("data start index is not found");
					} else {
						startIndex += 4;
					}
				} else {
					startIndex += 2;
				}
				return Encoding.UTF8.GetString(bytes, startIndex, bytes.Length - startIndex);
			}




				/// <summary>
				/// Returns the index of the first occurrence of pattern in input, or -1; when input
				/// is shorter than pattern, sLen is zero or less and nothing is scanned.
				/// </summary>
				private static int RequestGateway_BinaryMatch(byte[] input, byte[] pattern) {
					// One past the last start that fits the whole pattern; input of 10 bytes and a
					// pattern of 4 give starts 0 to 6.
					int sLen = input.Length - pattern.Length + 1;
					for (int i = 0; i < sLen; ++i) {
						bool match = true;
						for (int j = 0; j < pattern.Length; ++j) {
							if (input[i + j] != pattern[j]) {
								match = false;
								break;
							}
						}
						if (match) {
							return i;
						}
					}
					return -1;
				}



			/// <summary>
			/// Adds a connection to the pool once (the Contains check matters because this method
			/// re-arms itself for every chunk) and posts a 4096-byte receive. Each chunk is
			/// decrypted and forwarded before the next receive; a zero-byte read closes the
			/// connection and ends the request it served.
			/// </summary>
			public void BeginReceiveFromGateway(GatewaySocketContext gatewaySocket) {
				lock (_gatewaySockets) {
					if (!_gatewaySockets.Contains(gatewaySocket))
						_gatewaySockets.Add(gatewaySocket);
				}

				if (Logs.LogLevel_flag_debug)
					Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "receiving data from {0}. {1} gateway sockets in list",
						gatewaySocket, _gatewaySockets.Count);
				try {
					byte[] buffer = new byte[4096];

					gatewaySocket.GatewaySocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ar => {
						try {
							int receivedCount = gatewaySocket.GatewaySocket.EndReceive(ar);
							// Running total for this connection, compared with bytes sent to the
							// browser to decide when the browser socket may close.
							int received = Interlocked.Add(ref gatewaySocket.BytesReceivedFromGateway, receivedCount);
							if (receivedCount > 0) {
								// read successful

								byte[] receivedUnencrypted = gatewaySocket.DecryptionContext.EncryptOrDecrypt(buffer, receivedCount).ToArray();
								if (Logs.LogLevel_flag_debug)
									Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug,
									"received {0} (total {1}) bytes from {2}", receivedCount, received, gatewaySocket);
								// Forwarding starts before the next receive is posted, so chunks
								// are handed on in arrival order.
								BeginSendToBrowserOrDelegate(gatewaySocket, receivedUnencrypted);

								BeginReceiveFromGateway(gatewaySocket);
							} else {
								// read none - closed socket
								// "Connection: close" header does NOT close the socket instantly

								if (Logs.LogLevel_flag_debug)
									Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug,
									"received {0} (total {1}) bytes from {2}", receivedCount, received, gatewaySocket);

								// Leaves the pool before signalling, so a waiting requester cannot
								// get this closed connection from FindFreeGatewaySocket.
								lock (_gatewaySockets) {
									_gatewaySockets.Remove(gatewaySocket);
									if (Logs.LogLevel_flag_debug)
										Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "closing {0}, removed from list: {1} gateway sockets in list",
											gatewaySocket, _gatewaySockets.Count);
								}

								// when gateway closes connection - we should close the socket
								gatewaySocket.GatewaySocket.Close();
								// Set before signalling so a waiter whose handle came too late
								// still sees the close.
								gatewaySocket.ClosedGatewaySocket = true;
								gatewaySocket.SetCurrentlyRequestingDelegateFinalEvent();
								// While a browser send is in flight, its callback closes the
								// browser once all received bytes are delivered; otherwise the
								// browser is closed here.
								if (!gatewaySocket.SendingDataToBrowser) {
									// otherwise this is already done in BeginSendToBrowserOrDelegate() callback
									if (gatewaySocket.CurrentlyRequestingBrowserSocket != null) {
										try {
											gatewaySocket.CurrentlyRequestingBrowserSocket.Disconnect(false);
											gatewaySocket.CurrentlyRequestingBrowserSocket.Close();
											if (Logs.LogLevel_flag_debug)
												Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "closed socket for browser 2");
										} catch (Exception exc) {
											if (exc is SocketException)
												Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant disconnect browser socket: {0}", exc.Message);
											else if (exc is ObjectDisposedException)
												Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant disconnect browser socket: {0}", exc.Message);
											else
												Logs.OnException(exc, this, "disconnecting browser socket");
										}
									}
								}
							}
						} catch (Exception exc) {
							lock (_gatewaySockets) {
								_gatewaySockets.Remove(gatewaySocket);
							}

							if (exc is SocketException)
								Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive from goip gateway: {0}", exc.Message);
							else if (exc is ObjectDisposedException)
								Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive from goip gateway: {0}", exc.Message);
							else
								Logs.OnException(exc, this, "receiving from goip gateway");
						}
					}, null);
				} catch (Exception exc) {
					lock (_gatewaySockets) {
						_gatewaySockets.Remove(gatewaySocket);
					}
					if (exc is SocketException)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive from goip gateway: {0}", exc.Message);
					else if (exc is ObjectDisposedException)
						Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "cant receive from goip gateway: {0}", exc.Message);
					else
						Logs.OnException(exc, this, "receiving from goip gateway");
				}
			}

			/// <summary>
			/// Routes one decrypted chunk to the browser socket if one is assigned, else to the
			/// request delegate, else drops it. The delegate runs synchronously on the receive
			/// thread.
			/// </summary>
			private void BeginSendToBrowserOrDelegate(GatewaySocketContext gatewaySocket, byte[] data) {
				try {
					if (gatewaySocket.CurrentlyRequestingBrowserSocket != null) {
						if (Logs.LogLevel_flag_debug)
							Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "sending {0} bytes from {1} to browser ({2}): {3}",
								data.Length, gatewaySocket, gatewaySocket.CurrentlyRequestingBrowserSocket.RemoteEndPoint, Encoding.ASCII.GetString(data));
						// Marks a send in flight so a gateway close seen meanwhile leaves the
						// browser socket for this callback to close.
						gatewaySocket.SendingDataToBrowser = true;
						gatewaySocket.CurrentlyRequestingBrowserSocket.BeginSend(data, 0, data.Length, SocketFlags.None, ar => {
							try {
								int sent = gatewaySocket.CurrentlyRequestingBrowserSocket.EndSend(ar);
								int totalSent = Interlocked.Add(ref gatewaySocket.BytesSentToBrowserOrDelegate, sent);
								if (Logs.LogLevel_flag_debug)
									Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "sent {0} (total {1}) bytes from {2} to browser ({3})",
										sent, totalSent, gatewaySocket, gatewaySocket.CurrentlyRequestingBrowserSocket.RemoteEndPoint);
								gatewaySocket.SendingDataToBrowser = false;
								// Closes the browser only after the gateway closed and every
								// received byte has been sent; with 5000 received and sends of
								// 4096 then 904, it closes after the second send.
								if (gatewaySocket.ClosedGatewaySocket && totalSent >= gatewaySocket.BytesReceivedFromGateway) {
									// from BeginReceiveFromGateway(), gatewaySocket.ClosedGatewaySocket is true and it can't close the socket of the browser because currently sending data
									gatewaySocket.CurrentlyRequestingBrowserSocket.Disconnect(false);
									gatewaySocket.CurrentlyRequestingBrowserSocket.Close();
									if (Logs.LogLevel_flag_debug)
										Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "closed socket for browser 1");
								}
							} catch (Exception exc) {
								Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug, "sending data to browser failed: {0}", exc);
								// Clearing the browser socket frees the gateway connection from
								// the browser side.
								gatewaySocket.CurrentlyRequestingBrowserSocket = null;
							}
						}, null);
					} else if (gatewaySocket.CurrentlyRequestingDelegate != null) {
						gatewaySocket.CurrentlyRequestingDelegate(data);
					} else {
						if (Logs.LogLevel_flag_debug)
							Logs.WriteToLog(LogModule.sim, this, LogLevel.Debug,
								"browser socket is not connected to gateway http channel {0}: not sending response to browser", gatewaySocket);
					}
				} catch (Exception exc) {
					Logs.OnException(exc);
					gatewaySocket.CurrentlyRequestingBrowserSocket = null;
				}
			}
		}

		/// <summary>
		/// State of one pooled gateway connection: its two RC4 streams, the socket, the current
		/// requester, byte counters and a wait handle released when the connection closes. It is
		/// free when both CurrentlyRequestingBrowserSocket and CurrentlyRequestingDelegate are
		/// null.
		/// </summary>
		public class GatewaySocketContext {
			/// <summary>
			/// One context per direction, because RC4 state advances with every byte and each
			/// direction must be processed in order.
			/// </summary>
			public readonly RC4Context DecryptionContext, EncryptionContext;

			public readonly Socket GatewaySocket;
			/// <summary>
			/// Browser whose bytes are relayed; replies go here before the delegate is considered.
			/// </summary>
			public Socket CurrentlyRequestingBrowserSocket;

			/// <summary>
			/// this delegate is used for web GUI access to the GoIP gateway.
			/// </summary>
			public Action<byte[]> CurrentlyRequestingDelegate;

			/// <summary>
			/// Set when the gateway closed this connection; read by the waiter and by the browser
			/// send callback.
			/// </summary>
			public bool ClosedGatewaySocket;
			/// <summary>
			/// Exists only while a request thread waits; when null,
			/// SetCurrentlyRequestingDelegateFinalEvent does nothing.
			/// </summary>
			private EventWaitHandle _currentlyRequestingDelegateFinalEvent;

			/// <summary>
			/// is used to identify when all data is sent from the other side to CurrentlyRequestingDelegate or to CurrentlyRequestingBrowserSocket.
			/// </summary>
			public volatile int BytesReceivedFromGateway;

			/// <summary>
			/// is used to identify when all data is sent from the other side to CurrentlyRequestingDelegate or to CurrentlyRequestingBrowserSocket.
			/// </summary>
			public volatile int BytesSentToBrowserOrDelegate;

			private readonly string _name;

			/// <summary>
			/// True between starting a browser send and its callback; decides which path closes the
			/// browser socket.
			/// </summary>
			public bool SendingDataToBrowser { get; set; }


			/// <summary>
			/// Blocks the requesting thread until the gateway closes the connection, up to 120
			/// seconds. If the context was disposed meanwhile, Dispose's signal wakes it and
			/// ObjectDisposedException is thrown.
			/// </summary>
			public void WaitForCurrentlyRequestingDelegateFinalEvent() {
				_currentlyRequestingDelegateFinalEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
				// the gateway may have answered and closed before the handle was made
				if (!ClosedGatewaySocket && !_currentlyRequestingDelegateFinalEvent.WaitOne(TimeSpan.FromSeconds(120))) {
					throw new GoipTimeoutException();
				}
				if (_startedDisposing) {
					throw new ObjectDisposedException("GatewaySocketContext is disposed");
				}
				// Cleared so a later close does not signal a handle no one waits on.
				_currentlyRequestingDelegateFinalEvent = null;
			}

			public void SetCurrentlyRequestingDelegateFinalEvent() {
				if (_currentlyRequestingDelegateFinalEvent != null) {
					_currentlyRequestingDelegateFinalEvent.Set();
				}
			}

			public override string ToString() {
				return _name;
			}

			/// <summary>
			/// The name carries the gateway's remote endpoint, so log lines tell pooled connections
			/// apart.
			/// </summary>
			public GatewaySocketContext(RC4Context decryptionContext, RC4Context encryptionContext, Socket gatewaySocket) {
				DecryptionContext = decryptionContext;
				EncryptionContext = encryptionContext;
				GatewaySocket = gatewaySocket;
				_name = "gwsock" + gatewaySocket.RemoteEndPoint;
			}

			private bool _startedDisposing;

			/// <summary>
			/// _startedDisposing is set before the handle is signalled, so a woken waiter throws.
			/// Socket and disposal errors are expected here and swallowed.
			/// </summary>
			public void Dispose() {
				_startedDisposing = true;

				try {
					GatewaySocket.Disconnect(false);
					GatewaySocket.Close();
					GatewaySocket.Dispose();
				} catch (ObjectDisposedException) {
				} catch (SocketException) {
				} catch (Exception exc) {
					Logs.OnException(exc, null, "disposing GoipRemoteControlServer.GatewaySocketContext 1");
				}

				try {
					GatewaySocket.Disconnect(false);
					GatewaySocket.Close();
					GatewaySocket.Dispose();
				} catch (ObjectDisposedException) {
				} catch (SocketException) {
				} catch (Exception exc) {
					Logs.OnException(exc, null, "disposing GoipRemoteControlServer.GatewaySocketContext 2");
				}

				try {
					if (_currentlyRequestingDelegateFinalEvent != null) {
						_currentlyRequestingDelegateFinalEvent.Set();
					}
				} catch (Exception exc) {
					Logs.OnException(exc, null, "disposing GoipRemoteControlServer.GatewaySocketContext 3");
				}
			}
		}

		#endregion


		#region RC4 encryption

		/// <summary>
		/// RC4 stream cipher: the constructor runs the key schedule and EncryptOrDecrypt the output
		/// generator. _i, _j and the permutation _s persist between calls, so one instance must see
		/// a single byte stream in order; two instances from the same key produce identical
		/// keystreams.
		/// </summary>
		public class RC4Context {
			private readonly byte[] _s;
			private int _i;
			private int _j;

			public RC4Context(byte[] key) {
				_s = Initialize(key);
			}

			private static byte[] Initialize(byte[] key) {
				// The permutation starts as identity, s[0]=0 through s[255]=255.
				byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
				for (int i = 0, j = 0; i < 256; i++) {
					// The key repeats cyclically over the 256 steps, so it needs at least one
					// byte.
					j = (j + key[i % key.Length] + s[i]) & 255;
					Swap(s, i, j);
				}
				return s;
			}

			/// <summary>
			/// encryption and decryption for RC4 is one operation.
			/// </summary>
			public IEnumerable<byte> EncryptOrDecrypt(byte[] data, int count) {
				// Lazy iterator: state advances only as the result is enumerated, which is why
				// every caller calls ToArray at once. Only the first count bytes of data are
				// processed.
				for (int x = 0; x < count; x++) {
					byte c = data[x];
					_i = (_i + 1) & 255;
					_j = (_j + _s[_i]) & 255;
					Swap(_s, _i, _j);
					// XORs the input with the next keystream byte, so applying the same keystream
					// again restores the original.
					yield return (byte)(c ^ _s[(_s[_i] + _s[_j]) & 255]);
				}
			}

			private static void Swap(byte[] s, int i, int j) {
				var c = s[i];
				s[i] = s[j];
				s[j] = c;
			}
		}

		#endregion
	}
}
