/*
 * Runs a length-framed SMPP byte connection over an ISmppStream. The constructor starts a
 * background task that waits for StartTransferring, then runs one receive loop and one send loop
 * until either loop ends or CloseAsync is called. The receive loop reads a 4-byte big-endian
 * length prefix and the rest of each PDU through a shared read-ahead buffer, then hands each frame
 * to DataReceived. SendDataAsync queues chunks, and the send loop writes them either one at a time
 * or packed together in _sendBuffer, completing each chunk's task with a Stopwatch timestamp.
 * _state advances from Created to Closed by compare-and-swap, and shutdown cancels the transfer
 * token, disposes the stream, then raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Logging;

namespace Solsanex.SMPP.Common
{
	internal class SmppConnection : ILogProvider, IDisposable
	{
		/// <summary>
		/// The values run from 1 to 5, and GetStateName maps state minus one to each name, so the
		/// two must change together.
		/// </summary>
		private static class State
		{
			public const long Created = 1L;

			public const long Starting = 2L;

			public const long Started = 3L;

			public const long Closing = 4L;

			public const long Closed = 5L;
		}

		/// <summary>
		/// A process-wide counter shared by every connection. GetNextConnectionName uses it to
		/// build default names.
		/// </summary>
		private static int s_connectionId;

		private readonly SmppConnectionOptions _options;

		private readonly ISmppStream _smppStream;

		/// <summary>
		/// This is the Transferring task started by the constructor. CloseAsync awaits it, so
		/// closing returns only after both loops have finished and the Closed event has run.
		/// </summary>
		private readonly Task _transferTask;

		private readonly AsyncQueue<SendChunk> _sendQueue;

		/// <summary>
		/// Transferring cancels this at shutdown. The registration made in the constructor then
		/// closes the stream, and both loops use the token for every read, write and dequeue.
		/// </summary>
		private readonly CancellationTokenSource _transferSource;

		private readonly CancellationToken _transferToken;

		internal ILog Logger;

		/// <summary>
		/// This is the read-ahead buffer, allocated in Transferring with the stream's receive
		/// buffer size. The bytes from _readPos up to _readLen are not yet consumed, and
		/// ReadIntAsync, ReadDataAsync and ReadProxyHeader all share this window, so bytes from the
		/// next PDU carry over between calls.
		/// </summary>
		private byte[] _receiveBuffer;

		private byte[] _sendBuffer;

		private long _state = State.Created;

		/// <summary>
		/// Transferring waits on this gate before touching the stream. StartTransferring sets it,
		/// and CloseAsync cancels it so that a connection that never started still runs its
		/// shutdown path.
		/// </summary>
		private readonly TaskCompletionSource<bool> _startTransferring = new TaskCompletionSource<bool>();

		/// <summary>
		/// The receive loop, the send loop or CloseAsync sets this. Whichever sets it first ends
		/// the wait in Transferring, and later calls to TrySetResult have no effect.
		/// </summary>
		private readonly TaskCompletionSource<bool> _closeConnection = new TaskCompletionSource<bool>();

		/// <summary>
		/// This value flows with the async context of the Closed handler. If that handler calls
		/// CloseAsync, CloseAsync returns at once instead of awaiting _transferTask, which is
		/// itself waiting for the handler to finish.
		/// </summary>
		private readonly AsyncLocal<bool> _calledFromOnClosed = new AsyncLocal<bool>();

		private int _readLen;

		private int _readPos;

		private string _name;

		/// <summary>
		/// Holds the assembled PDU and grows to the largest packet seen. The segment given to
		/// DataReceived points into this array, so a handler that keeps the data after its returned
		/// task completes must copy it.
		/// </summary>
		private byte[] _buffer = new byte[1024];

		public Func<SmppConnection, Task> Closed;

		public Func<SmppConnection, ArraySegment<byte>, Task> DataReceived;

		public Func<SmppConnection, SmppReaderException, Task> ReceiveFailed;

		/// <summary>
		/// A length prefix smaller than this is rejected by ReadDataAsync. The default of 16 covers
		/// the length prefix itself plus the rest of a PDU header.
		/// </summary>
		internal int MinimumPDULength = 16;

		public EndPoint RemoteEndPoint { get; }

		public EndPoint LocalEndPoint { get; set; }

		/// <summary>
		/// Returns true while the state is Created, Starting or Started, and false once closing has
		/// begun.
		/// </summary>
		public bool IsOpened
		{
			get
			{
				long state = Interlocked.Read(ref _state);
				if (state != State.Started && state != State.Created)
				{
					return state == State.Starting;
				}
				return true;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
				Logger = LogManager.GetLogger(_name);
			}
		}

		public int SentQueueCount => _sendQueue.Count;

		public ProxyEndpoint Proxy { get; private set; }

		public bool ProxyProtocolEnabled { get; set; }

		/// <summary>
		/// Assigning null leaves the stream's size unchanged. A later read returns the stream's
		/// current value.
		/// </summary>
		public int? SendBufferSize
		{
			get
			{
				return _smppStream.SendBufferSize;
			}
			set
			{
				if (value.HasValue)
				{
					_smppStream.SendBufferSize = value.Value;
				}
			}
		}

		public int? ReceiveBufferSize
		{
			get
			{
				return _smppStream.ReceiveBufferSize;
			}
			set
			{
				if (value.HasValue)
				{
					_smppStream.ReceiveBufferSize = value.Value;
				}
			}
		}

		private SmppConnection(string name, ISmppStream smppStream, SmppConnectionOptions options)
		{
			_smppStream = smppStream;
			_options = options;
			// The Name setter also creates Logger, so this assignment must come before anything
			// that logs.
			Name = name ?? GetType().Name;
			_transferSource = new CancellationTokenSource();
			_transferToken = _transferSource.Token;
			_transferToken.Register(delegate
			{
				smppStream.Close();
			});
			_sendQueue = new AsyncQueue<SendChunk>(0);
			RemoteEndPoint = _smppStream.RemoteEndPoint;
			LocalEndPoint = _smppStream.LocalEndPoint;
			if (options is SmppClientConnectionOptions smppClientConnectionOptions && smppClientConnectionOptions.RemoteEndPoint != null)
			{
				RemoteEndPoint = smppClientConnectionOptions.RemoteEndPoint;
			}
			// The task starts here but does nothing until StartTransferring is called. Its receive
			// and send buffers are allocated only after that call.
			_transferTask = Transferring();
		}

		internal static string GetNextConnectionName()
		{
			// Once the counter reaches int.MaxValue it is reset to 0 first, so the increment wraps
			// around to "Connection1" instead of overflowing into negative numbers.
			Interlocked.CompareExchange(ref s_connectionId, 0, 2147483647);
			int num = Interlocked.Increment(ref s_connectionId);
			return $"Connection{num}";
		}

		private static void ConfigureSocket(Socket socket)
		{
			socket.NoDelay = true;
		}

		internal static async Task<SmppConnection> OpenAsync(string name, SmppClientConnectionOptions options)
		{
			// A stream factory supplied in the options takes precedence over the default socket
			// and TLS setup.
			ISmppStream stream = await (options.OnCreateSmppStream != null ? options.OnCreateSmppStream() : CreateDefaultSmppStreamAsync(options)).ConfigureAwait(continueOnCapturedContext: false);
			return new SmppConnection(name, stream, options);
		}

		internal static async Task<SmppConnection> CreateAsync(string name, Socket socket, SmppServerConnectionOptions options)
		{
			ISmppStream stream = await (options?.OnCreateSmppStream?.Invoke(socket) ?? CreateDefaultSmppStreamAsync(socket, options)).ConfigureAwait(continueOnCapturedContext: false);
			return new SmppConnection(name, stream, options);
		}

		private static async Task<ISmppStream> CreateDefaultSmppStreamAsync(Socket socket, SmppServerConnectionOptions options)
		{
			ConfigureSocket(socket);
			SmppStream stream = new SmppStream(socket);
			if (options.ServerCertificate != null)
			{
				await stream.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired, options.Ssl).ConfigureAwait(continueOnCapturedContext: false);
			}
			return stream;
		}

		private static async Task<ISmppStream> CreateDefaultSmppStreamAsync(SmppClientConnectionOptions options)
		{
			Socket socket = await CreateDefaultSocketAsync(options).ConfigureAwait(continueOnCapturedContext: false);
			SmppStream stream = new SmppStream(socket);
			using CancellationTokenSource timeoutSource = new CancellationTokenSource(options.ConnectionTimeout);
			using CancellationTokenRegistration _ = timeoutSource.Token.Register(stream.Close);
			// The timeout source closes the stream if the TLS handshake takes longer than
			// ConnectionTimeout. The resulting OperationAborted error is then replaced below.
			try
			{
				if (options.Ssl != null)
				{
					// The TLS server name is the IP address text for an IPEndPoint, the host for a
					// DnsEndPoint, and otherwise the endpoint's string form.
					string serverName = options.RemoteEndPoint.ToString();
					if (options.RemoteEndPoint is IPEndPoint ipEndPoint)
					{
						serverName = ipEndPoint.Address.ToString();
					}
					if (options.RemoteEndPoint is DnsEndPoint dnsEndPoint)
					{
						serverName = dnsEndPoint.Host;
					}
					await stream.AuthenticateAsClientAsync(serverName, options.ClientCertificates, options.Ssl).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			catch (Exception ex)
			{
				if (SocketExtension.TryGetSocketError(ex, out var socketError) && socketError == SocketError.OperationAborted)
				{
					// An abort caused by the timeout closing the stream is rethrown as a
					// SocketException with error code 10060. Any other failure is rethrown
					// unchanged.
					throw new SocketException(10060);
				}
				throw;
			}
			return stream;
		}

		internal static async Task<Socket> CreateDefaultSocketAsync(SmppClientConnectionOptions options)
		{
			Socket socket = new Socket(options.RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				if (options.LocalEndPoint != null)
				{
					socket.Bind(options.LocalEndPoint);
				}
				ConfigureSocket(socket);
				if (options.SendBufferSize.HasValue)
				{
					socket.SendBufferSize = options.SendBufferSize.Value;
				}
				if (options.ReceiveBufferSize.HasValue)
				{
					socket.ReceiveBufferSize = options.ReceiveBufferSize.Value;
				}
				await SocketExtension.ConnectAsync(socket, options.RemoteEndPoint, options.ConnectionTimeout).ConfigureAwait(continueOnCapturedContext: false);
				return socket;
			}
			catch (Exception source)
			{
				// The socket is closed and disposed on any bind, option or connect failure.
				// ExceptionDispatchInfo then rethrows the original exception with its stack trace,
				// so the throw that follows is never reached.
				socket.Close();
				socket.Dispose();
				ExceptionDispatchInfo.Capture(source).Throw();
				throw;
			}
		}

		/// <summary>
		/// Reads one whole PDU into _buffer. For example, with a prefix of 40, the 4 length bytes
		/// are written back at offset 0 and the other 36 bytes come from the read-ahead window or
		/// from the stream, giving a 40-byte segment.
		/// </summary>
		internal async Task<ArraySegment<byte>> ReadDataAsync(ISmppStream stream, CancellationToken token)
		{
			try
			{
				int packetLength = await ReadIntAsync(stream, token).ConfigureAwait(continueOnCapturedContext: false);
				// Frames longer than 1 MiB or shorter than MinimumPDULength fail with
				// ESME_RINVCMDLEN. These errors reach ReceiveFailed through the receive loop.
				if (packetLength > 1048576)
				{
					throw new SmppReaderException($"Packet length {packetLength} is longer than 1Mb.", 0u, CommandStatus.ESME_RINVCMDLEN, null);
				}
				if (packetLength < MinimumPDULength)
				{
					throw new SmppReaderException($"Packet length {packetLength} is shorter than {MinimumPDULength}.", 0u, CommandStatus.ESME_RINVCMDLEN, null);
				}
				if (_buffer.Length < packetLength)
				{
					Array.Resize(ref _buffer, packetLength);
				}
				// The length prefix is already consumed from the read-ahead window, so it is
				// rewritten here. That way the returned segment is the complete PDU.
				BufferWriter.WriteInt32(packetLength, _buffer, 0);
				int bufferPos = 4;
				while (bufferPos < packetLength)
				{
					int remaining = packetLength - bufferPos;
					int chunkLength = _readLen - _readPos;
					if (chunkLength == 0)
					{
						// When the bytes still needed exceed the whole receive buffer and no
						// read-ahead is left, the read goes straight into _buffer without a copy.
						// For example, with an 8192-byte receive buffer and 20000 bytes remaining,
						// the read targets _buffer directly, and the window is marked empty.
						if (remaining > _receiveBuffer.Length)
						{
							chunkLength = await stream.ReadAsync(new ArraySegment<byte>(_buffer, bufferPos, remaining), _transferToken).ConfigureAwait(continueOnCapturedContext: false);
							if (chunkLength == 0)
							{
								throw new EndOfStreamException();
							}
							bufferPos += chunkLength;
							_readPos = 0;
							_readLen = 0;
							continue;
						}
						// Otherwise the read-ahead buffer is refilled and copied from. Any bytes
						// beyond this PDU stay there for the next read.
						chunkLength = await stream.ReadAsync(new ArraySegment<byte>(_receiveBuffer, 0, _receiveBuffer.Length), _transferToken).ConfigureAwait(continueOnCapturedContext: false);
						if (chunkLength == 0)
						{
							throw new EndOfStreamException();
						}
						_readPos = 0;
						_readLen = chunkLength;
					}
					// Copying is limited to what this PDU still needs, so bytes from the next
					// frame remain in the window.
					if (chunkLength > remaining)
					{
						chunkLength = remaining;
					}
					Array.Copy(_receiveBuffer, _readPos, _buffer, bufferPos, chunkLength);
					_readPos += chunkLength;
					bufferPos += chunkLength;
				}
				ArraySegment<byte> arraySegment = new ArraySegment<byte>(_buffer, 0, packetLength);
				if (Logger.IsEnabled(LogLevel.Verbose))
				{
					Logger.Trace($"{this} Received data:", arraySegment);
				}
				return arraySegment;
			}
			catch (IOException ex) when (ex.InnerException is ObjectDisposedException)
			{
				throw ex.InnerException;
			}
		}

		/// <summary>
		/// Reads a big-endian 32-bit integer from the read-ahead window, refilling the window
		/// whenever it is empty. A zero-byte read throws EndOfStreamException.
		/// </summary>
		private async Task<int> ReadIntAsync(ISmppStream stream, CancellationToken token)
		{
			int res = 0;
			int i = 0;
			while (i < 4)
			{
				if (_readPos == _readLen)
				{
					int read = await stream.ReadAsync(new ArraySegment<byte>(_receiveBuffer, 0, _receiveBuffer.Length), token).ConfigureAwait(continueOnCapturedContext: false);
					if (read == 0)
					{
						throw new EndOfStreamException();
					}
					_readPos = 0;
					_readLen = read;
				}
				// The first byte is shifted left by 24 and the last by 0, so bytes 00 00 01 2C
				// give 300.
				res |= _receiveBuffer[_readPos++] << 8 * (3 - i);
				i++;
			}
			return res;
		}

		/// <summary>
		/// Queues the data for the send loop and returns a task. That task completes with the
		/// Stopwatch timestamp taken just before the write, or is cancelled if the chunk is never
		/// sent.
		/// </summary>
		internal Task<long> SendDataAsync(ArraySegment<byte> data, CancellationToken cancellationToken, Action beforeSend = null)
		{
			if (data.Array == null)
			{
				throw new ArgumentNullException("data");
			}
			using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _transferToken);
			// Throws at once if either the caller's token or the connection's transfer token is
			// already cancelled.
			cancellationTokenSource.Token.ThrowIfCancellationRequested();
			SendChunk sendChunk = new SendChunk(data, beforeSend);
			try
			{
				// An InvalidOperationException from the queue cancels the chunk's task instead of
				// propagating to the caller.
				_sendQueue.Enqueue(sendChunk, cancellationTokenSource.Token);
			}
			catch (InvalidOperationException)
			{
				sendChunk.TaskCompletion.TrySetCanceled();
			}
			return sendChunk.TaskCompletion.Task;
		}

		/// <summary>
		/// Calling this more than once has no effect, because TrySetResult succeeds only the first
		/// time.
		/// </summary>
		internal void StartTransferring()
		{
			_startTransferring.TrySetResult(result: true);
		}

		private async Task Transferring()
		{
			try
			{
				Task receiveTask = Task.CompletedTask;
				Task sendTask = Task.CompletedTask;
				try
				{
					await _startTransferring.Task.ConfigureAwait(continueOnCapturedContext: false);
					SwitchState(State.Created, State.Starting);
					// Both buffers are allocated before either loop starts, because the loops read
					// from and write into them immediately.
					_receiveBuffer = new byte[_smppStream.ReceiveBufferSize];
					_sendBuffer = new byte[_smppStream.SendBufferSize];
					// The receive loop moves the state from Starting to Started, and the call to
					// Started to Closing below depends on that switch.
					receiveTask = ReceiveDataFromNetworkAsync();
					sendTask = SendDataToNetworkAsync();
					await _closeConnection.Task.ConfigureAwait(continueOnCapturedContext: false);
					SwitchState(State.Started, State.Closing);
				}
				catch (OperationCanceledException)
				{
					SwitchState(State.Created, State.Closing);
				}
				// Cancelling closes the stream and stops both loops. They are awaited before the
				// stream is disposed and before Closed is raised.
				_transferSource.Cancel();
				await Task.WhenAll(receiveTask, sendTask).ConfigureAwait(continueOnCapturedContext: false);
				if (Logger.IsEnabled(LogLevel.Verbose))
				{
					Logger.Verbose($"{this} Disposing the network stream.");
				}
				_smppStream?.Dispose();
				if (Logger.IsEnabled(LogLevel.Debug))
				{
					Logger.Debug($"{this} Connection closed.");
				}
				await OnClosed().ConfigureAwait(continueOnCapturedContext: false);
				SwitchState(State.Closing, State.Closed);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Unhandled exception in transferring.");
			}
			finally
			{
				if (Logger.IsEnabled(LogLevel.Verbose))
				{
					Logger.Verbose($"{this} Dispose cancellation tokens.");
				}
				_transferSource.Dispose();
				(Logger as IDisposable)?.Dispose();
			}
		}

		/// <summary>
		/// Switches the state only if it still equals fromState. On a mismatch it logs the actual
		/// state and returns false without changing anything.
		/// </summary>
		private bool SwitchState(long fromState, long toState)
		{
			long num = Interlocked.CompareExchange(ref _state, toState, fromState);
			if (num != fromState)
			{
				Logger.Error("Connection state was '" + GetStateName(num) + "', but expected '" + GetStateName(fromState) + "' when switching to '" + GetStateName(toState) + "'");
				return false;
			}
			return true;
		}

		private static string GetStateName(long state)
		{
			return (state - 1L) switch
			{
				0L => "Created", 
				1L => "Starting", 
				2L => "Started", 
				3L => "Closing", 
				4L => "Closed", 
				_ => throw new NotSupportedException($"Unknown connection state value '{state}'."), 
			};
		}

		/// <summary>
		/// Drains the send queue until the transfer token is cancelled or a write fails. On exit it
		/// cancels every chunk still pending and signals the connection to close.
		/// </summary>
		private async Task SendDataToNetworkAsync()
		{
			try
			{
				Queue<SendChunk> writingChunks = new Queue<SendChunk>();
				SendChunk chunk = null;
				try
				{
					long sendTime;
					if (_options.SinglePDUinTCPPacket)
					{
						while (!_transferToken.IsCancellationRequested)
						{
							chunk = await _sendQueue.DequeueAsync(_transferToken).ConfigureAwait(continueOnCapturedContext: false);
							chunk.OnBeforeSend();
							sendTime = Stopwatch.GetTimestamp();
							await SendSegmentAsync(chunk.Data).ConfigureAwait(continueOnCapturedContext: false);
							chunk.TaskCompletion.TrySetResult(sendTime);
						}
					}
					else
					{
						// Batch mode packs consecutive chunks into _sendBuffer. For example, with
						// a 100-byte buffer and queued chunks of 40, 50 and 30 bytes, the first
						// two are written together as 90 bytes. The 30-byte chunk would overflow
						// the buffer, so it is left in chunk unwritten and is sent on its own
						// below.
						chunk = await _sendQueue.DequeueAsync(_transferToken).ConfigureAwait(continueOnCapturedContext: false);
						int dataLength = 0;
						while (!_transferToken.IsCancellationRequested)
						{
							// A single chunk larger than the whole buffer never enters the batch.
							// It stays unwritten and goes through the separate send below.
							if (dataLength + chunk.Data.Count <= _sendBuffer.Length)
							{
								writingChunks.Enqueue(chunk);
								dataLength += chunk.Data.Count;
								while (_sendQueue.Count > 0)
								{
									chunk = await _sendQueue.DequeueAsync(_transferToken).ConfigureAwait(continueOnCapturedContext: false);
									if (dataLength + chunk.Data.Count > _sendBuffer.Length)
									{
										break;
									}
									writingChunks.Enqueue(chunk);
									dataLength += chunk.Data.Count;
								}
							}
							int num = 0;
							foreach (SendChunk writingChunk in writingChunks)
							{
								Buffer.BlockCopy(writingChunk.Data.Array, writingChunk.Data.Offset, _sendBuffer, num, writingChunk.Data.Count);
								writingChunk.Written = true;
								num += writingChunk.Data.Count;
							}
							ArraySegment<byte> segment = new ArraySegment<byte>(_sendBuffer, 0, dataLength);
							// Every callback in the batch runs before the timestamp is taken and
							// the write begins.
							foreach (SendChunk writingChunk2 in writingChunks)
							{
								writingChunk2.OnBeforeSend();
							}
							sendTime = Stopwatch.GetTimestamp();
							await SendSegmentAsync(segment).ConfigureAwait(continueOnCapturedContext: false);
							foreach (SendChunk writingChunk3 in writingChunks)
							{
								writingChunk3.TaskCompletion.TrySetResult(sendTime);
							}
							writingChunks.Clear();
							dataLength = 0;
							// Written is false only for a chunk that did not fit in the batch. A
							// chunk that ended the batch because the queue was empty is already
							// sent and is skipped.
							if (!chunk.Written)
							{
								chunk.OnBeforeSend();
								sendTime = Stopwatch.GetTimestamp();
								await SendSegmentAsync(chunk.Data).ConfigureAwait(continueOnCapturedContext: false);
								chunk.TaskCompletion.TrySetResult(sendTime);
							}
							chunk = await _sendQueue.DequeueAsync(_transferToken).ConfigureAwait(continueOnCapturedContext: false);
						}
					}
				}
				catch (InvalidOperationException)
				{
				}
				catch (OperationCanceledException)
				{
					Logger.Verbose($"{this} Send data has been canceled.");
				}
				catch (NotSupportedException)
				{
				}
				catch (EndOfStreamException)
				{
					Logger.Verbose($"{this} Stop sending data. Network stream is closed.");
				}
				catch (IOException ex)
				{
					if (SocketExtension.TryGetSocketError(ex, out var socketError))
					{
						if (socketError > SocketError.Success)
						{
							if (socketError == SocketError.ConnectionAborted || socketError == SocketError.Shutdown)
							{
								Logger.Verbose($"{this} Send has been aborted. SocketError: {socketError}");
							}
							else
							{
								SocketExtension.WriteToLog(socketError, Logger, ex, $"{this} Send data. ");
							}
						}
					}
					else
					{
						Logger.Error(ex, $"{this} Send data failed.");
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, "Send data failed.");
				}
				finally
				{
					// Any chunk that was dequeued or batched but never completed has its task
					// cancelled with the transfer token.
					if (chunk != null && !chunk.TaskCompletion.Task.IsCompleted)
					{
						chunk.TaskCompletion.TrySetCanceled(_transferToken);
					}
					foreach (SendChunk writingChunk5 in writingChunks)
					{
						if (!writingChunk5.TaskCompletion.Task.IsCompleted)
						{
							writingChunk5.TaskCompletion.TrySetCanceled(_transferToken);
						}
					}
					writingChunks.Clear();
					// Adding is completed before the leftovers are cancelled, so chunks that
					// arrive later go through the InvalidOperationException path in SendDataAsync.
					_sendQueue.CompleteAdding();
					foreach (SendChunk item in _sendQueue)
					{
						if (!item.TaskCompletion.Task.IsCompleted)
						{
							item.TaskCompletion.TrySetCanceled(_transferToken);
						}
					}
					_sendQueue.Clear();
				}
				_closeConnection.TrySetResult(result: true);
			}
			catch (Exception e2)
			{
				Logger.Error(e2, "Unexpected exception in send data task.");
			}
			finally
			{
				Logger.Verbose($"{this} Send data is finished.");
			}
		}

		private Task SendSegmentAsync(ArraySegment<byte> segment)
		{
			if (Logger.IsEnabled(LogLevel.Verbose))
			{
				Logger.Trace($"{this} Send data: ", segment);
			}
			return _smppStream.WriteAsync(segment, _transferToken);
		}

		private async Task ReceiveDataFromNetworkAsync()
		{
			try
			{
				SmppReaderException readerException = null;
				try
				{
					bool firstRead = true;
					// If the state is no longer Starting, for example because closing has already
					// begun, the loop returns without reading.
					if (!SwitchState(State.Starting, State.Started))
					{
						return;
					}
					while (true)
					{
						_transferToken.ThrowIfCancellationRequested();
						// A PROXY protocol header is looked for only before the first PDU.
						if (ProxyProtocolEnabled && firstRead)
						{
							ProxyProtocolParser.ProxyProtocolHeader proxyProtocolHeader = await ReadProxyHeader(_smppStream, _transferToken).ConfigureAwait(continueOnCapturedContext: false);
							if (proxyProtocolHeader != null)
							{
								Proxy = new ProxyEndpoint(proxyProtocolHeader.SourceEndpoint, proxyProtocolHeader.DestinationEndpoint);
							}
						}
						firstRead = false;
						ArraySegment<byte> arraySegment = await ReadDataAsync(_smppStream, _transferToken).ConfigureAwait(continueOnCapturedContext: false);
						// The handler is awaited before the next read, because the segment it
						// receives is overwritten by that read.
						await DataReceived(this, arraySegment);
					}
				}
				catch (EndOfStreamException)
				{
					string arg = (IsOpened ? "Remote side has dropped connection." : "No more data in the stream.");
					Logger.Debug($"{this} Stop data receive. {arg}");
				}
				catch (NotSupportedException)
				{
				}
				catch (ObjectDisposedException)
				{
					Logger.Verbose($"{this} Stop data receive. Socket has been closed.");
				}
				catch (OperationCanceledException)
				{
					Logger.Verbose($"{this} Receive data has been canceled.");
				}
				catch (Exception ex2)
				{
					if (SocketExtension.TryGetSocketError(ex2, out var socketError))
					{
						if (socketError > SocketError.Success)
						{
							if (socketError != SocketError.ConnectionAborted)
							{
								SocketExtension.WriteToLog(socketError, Logger, ex2, $"{this} Receive data. ");
							}
							else
							{
								Logger.Verbose($"{this} Stop data receive. Connection aborted.");
							}
						}
					}
					else
					{
						// Only an SmppReaderException, such as a bad length prefix, is passed on
						// to ReceiveFailed. Other failures are only logged.
						readerException = ex2 as SmppReaderException;
						Logger.Error(ex2, $"{this} Receive data failed");
					}
				}
				Func<SmppConnection, SmppReaderException, Task> receiveFailed = ReceiveFailed;
				if (readerException != null && receiveFailed != null)
				{
					try
					{
						await receiveFailed(this, readerException).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception e)
					{
						Logger.Error(e, "ReceiveFailed event handler failed.");
					}
				}
				// Any exit from the receive loop, whether clean or failed, triggers the same
				// shutdown as a send failure.
				_closeConnection.TrySetResult(result: true);
			}
			catch (Exception e2)
			{
				Logger.Error(e2, "Unexpected exception in receive data task.");
			}
			finally
			{
				Logger.Verbose($"{this} Receive data is finished.");
			}
		}

		internal async Task OnClosed()
		{
			// Marks the current async flow so that CloseAsync called from the Closed handler
			// returns immediately.
			_calledFromOnClosed.Value = true;
			try
			{
				Func<SmppConnection, Task> closed = Closed;
				if (closed != null)
				{
					await closed(this).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, $"{this} Failed to handle event Closed.");
			}
			finally
			{
				_calledFromOnClosed.Value = false;
			}
		}

		/// <summary>
		/// Reads a fresh buffer and tries to parse a version 2 header, which needs at least 16
		/// bytes, or a version 1 header, which needs at least 8. When a header is parsed, _readPos
		/// moves past it so the remaining bytes are read as PDU data. Otherwise _readPos stays at 0
		/// and the whole buffer is treated as PDU data.
		/// </summary>
		internal async Task<ProxyProtocolParser.ProxyProtocolHeader> ReadProxyHeader(ISmppStream stream, CancellationToken token)
		{
			ProxyProtocolParser.ProxyProtocolHeader result = null;
			int num = await ReadNextBufferAsync(stream, token).ConfigureAwait(continueOnCapturedContext: false);
			if (num >= 8)
			{
				using (BufferReader bufferReader = new BufferReader(new ArraySegment<byte>(_receiveBuffer, _readPos, num)))
				{
					if (num >= 16 && bufferReader.StartsWithSequence(ProxyProtocolParser.Constants.Version2.IntroSequence))
					{
						result = ProxyProtocolParser.ParseV2Header(bufferReader);
						_readPos = bufferReader.Offset;
					}
					if (bufferReader.StartsWithSequence(ProxyProtocolParser.Constants.Version1.IntroSequence))
					{
						result = ProxyProtocolParser.ParseV1Header(bufferReader);
						_readPos = bufferReader.Offset;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Replaces the read-ahead window with one new read. A zero-byte read means the stream has
		/// ended.
		/// </summary>
		private async Task<int> ReadNextBufferAsync(ISmppStream stream, CancellationToken token)
		{
			int num = await stream.ReadAsync(new ArraySegment<byte>(_receiveBuffer, 0, _receiveBuffer.Length), token).ConfigureAwait(continueOnCapturedContext: false);
			if (num == 0)
			{
				throw new EndOfStreamException();
			}
			_readPos = 0;
			_readLen = num;
			return num;
		}

		/// <summary>
		/// Cancelling the start gate covers a connection that never started, and setting
		/// _closeConnection covers a running one. Awaiting _transferTask waits for the stream to be
		/// disposed and the Closed event to run.
		/// </summary>
		internal async Task CloseAsync()
		{
			if (_calledFromOnClosed.Value)
			{
				return;
			}
			if (Logger.IsEnabled(LogLevel.Debug))
			{
				Logger.Debug($"{this} Closing connection.");
			}
			try
			{
				_startTransferring.TrySetCanceled();
				_closeConnection.TrySetResult(result: true);
				await _transferTask.ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception e)
			{
				Logger.Error(e, $"{this} Failed to close connection.");
			}
		}

		/// <summary>
		/// Produces "local =&gt; remote", leaving out whichever endpoint is null.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder(100);
			if (LocalEndPoint != null)
			{
				stringBuilder.Append(LocalEndPoint);
				stringBuilder.Append(" => ");
			}
			if (RemoteEndPoint != null)
			{
				stringBuilder.Append(RemoteEndPoint);
			}
			return stringBuilder.ToString();
		}

		internal X509Certificate GetClientCertificate()
		{
			return _smppStream?.RemoteCertificate;
		}

		public void Dispose()
		{
			_sendQueue?.Dispose();
			_transferSource?.Dispose();
			Log.Dispose(this);
		}
	}
}
