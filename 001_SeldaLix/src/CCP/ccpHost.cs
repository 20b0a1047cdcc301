/*
 * Runs a request/response protocol over one UDP socket with two threads. The receiver thread
 * blocks on Receive. A packet whose first byte has the ResponseIndicatorBit completes the pending
 * request with the same key, and anything else goes to the subclass's ProcessRequest. Every 100 ms
 * the main thread retransmits pending requests at growing intervals, fails those past
 * RequestTimeoutMs, then calls OnMainThreadTimer100ms. Pending requests live in a dictionary for
 * lookup and a linked list for ordered sweeps, both changed only under a lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SeldaLix.AppEngine;
using SeldaLix.Vision;

namespace SeldaLix.CCP
{
    /// <summary>
    /// Set on a pending request's task when no response arrives within RequestTimeoutMs.
    /// </summary>
    public class CcpRequestTimeoutException : Exception
    {
        public CcpRequestTimeoutException(string msg): base(msg)
        { }
    }

    /// <summary>
    /// sends requests, awaits responses and listens for incoming requests
    /// </summary>
    public abstract class CcpHost: IDisposable
    {
        private Thread _udpReceiverThread;
        private Thread _mainThread;
        /// <summary>
        /// Replaced by ReinitializeSocket and set to null by DisposeSocket while other threads use
        /// it; the send and receive paths take a local copy and skip work when it is null.
        /// </summary>
        private UdpClient _udpSocket;
        private readonly CcpHostConfiguration _configuration;
        protected readonly VisionChannel _visionChannel;

        /// <summary>
        /// Monotonic clock for all timing here; TimeNow values are offsets from host creation.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public TimeSpan TimeNow => _sw.Elapsed;

        public CcpHost(
            VisionChannel visionChannel,
            CcpHostConfiguration configuration
        )
        {
            _visionChannel = visionChannel;
            _configuration = configuration;

            // The socket exists before the threads start, so the receiver's first pass has
            // something to listen on.
            ReinitializeSocket();

            _udpReceiverThread = new Thread(ReceiverThreadStart);
            _udpReceiverThread.Name = $"CCP UDP receiver thread";
            _udpReceiverThread.Start();

            _mainThread = new Thread(MainThreadStart);
            _mainThread.Name = $"CCP main thread";
            _mainThread.Start();
        }

        /// <summary>
        /// Checked by both thread loops; Dispose sets it before closing the socket.
        /// </summary>
        private bool _disposing = false;

        /// <summary>
        /// Incremented atomically per request; only its low 16 bits go on the wire.
        /// </summary>
        private int _requestsSequence = 0;


        /// <summary>
        /// called before the host is shut down
        /// </summary>
        protected abstract void BeforeDisposing();

        /// <summary>
        /// SocketExceptions are logged at higherLevelDetail and all other exceptions at mediumPain,
        /// unless a description replaces the default text.
        /// </summary>
        protected void HandleException(Exception exc, string description = null)
        {
            if (exc is SocketException)
            {
                WriteToLog_higherLevelDetail(description ?? $"socket exception in CCP host: {exc}");
            }
            else
            {
                WriteToLog_mediumPain(description ?? $"exception in CCP host: {exc}");
            }
        }

        /// <summary>
        /// Each WriteToLog_ variant emits under the "ccp" topic only when the channel's attention
        /// for it is at or below the message level; the caller has already built the string either
        /// way.
        /// </summary>
        protected void WriteToLog_deepDetail(string message)
        {
            if (_visionChannel.GetAttentionTo("ccp") <= AttentionLevel.deepDetail)
            {
                _visionChannel.Emit(
                    "ccp",
                    AttentionLevel.deepDetail,
                    message
                );
            }
        }
        protected void WriteToLog_higherLevelDetail(string message)
        {
            if (_visionChannel.GetAttentionTo("ccp") <= AttentionLevel.higherLevelDetail)
            {
                _visionChannel.Emit(
                    "ccp",
                    AttentionLevel.higherLevelDetail,
                    message
                );
            }
        }
        protected void WriteToLog_needsAttention(string message)
        {
            if (_visionChannel.GetAttentionTo("ccp") <= AttentionLevel.needsAttention)
            {
                _visionChannel.Emit(
                    "ccp",
                    AttentionLevel.needsAttention,
                    message
                );
            }
        }
        protected void WriteToLog_lightPain(string message)
        {
            if (_visionChannel.GetAttentionTo("ccp") <= AttentionLevel.lightPain)
            {
                _visionChannel.Emit(
                    "ccp",
                    AttentionLevel.lightPain,
                    message
                );
            }
        }
        protected void WriteToLog_mediumPain(string message)
        {
            if (_visionChannel.GetAttentionTo("ccp") <= AttentionLevel.mediumPain)
            {
                _visionChannel.Emit(
                    "ccp",
                    AttentionLevel.mediumPain,
                    message
                );
            }
        }

        private void DisposeSocket()
        {
            try
            {
                _udpSocket?.Close();
                _udpSocket?.Dispose();
            }
            catch
            {
                // just ignore
            }
            _udpSocket = null;
        }
        /// <summary>
        /// A null LocalPort becomes port 0, so the system picks a free port; on failure the error
        /// is logged and _udpSocket stays null, so sends and the receive loop skip work until a
        /// later reinitialization.
        /// </summary>
        protected void ReinitializeSocket()
        {
            DisposeSocket();

            try
            {
                _udpSocket = new UdpClient(_configuration.LocalPort ?? 0);
            }
            catch (Exception exc)
            {
                HandleException(exc);
            }
        }

        /// <summary>
        /// BeforeDisposing runs while the socket is still open, so a subclass can send a final
        /// packet. The flag is set before the socket closes, so the receiver exits once its
        /// blocking Receive fails instead of looping. Both threads are joined before pending
        /// requests are failed.
        /// </summary>
        public void Dispose()
        {
            BeforeDisposing();

            _disposing = true;
            DisposeSocket();

            _udpReceiverThread.Join();
            _mainThread.Join();

            List<PendingRequest> pending;
            lock (_pendingRequests)
            {
                // Requests are copied and cleared under the lock and failed outside it, so their
                // continuations do not run while the lock is held.
                pending = _pendingRequestsLL.ToList();
                _pendingRequests.Clear();
                _pendingRequestsLL.Clear();
            }
            foreach (var r in pending)
            {
                r.TaskCompletionSource.TrySetException(new ObjectDisposedException(nameof(CcpHost)));
            }
        }

        /// <summary>
        /// polls for responses from the server and/or requests from clients
        /// </summary>
        private void ReceiverThreadStart()
        {
            // Receive fills this with each packet's sender; it is reused across iterations.
            IPEndPoint remoteEP = null;

            while (!_disposing)
            {
                UdpClient udpClient = _udpSocket;

                if (udpClient != null)
                {
                    try
                    {
                        byte[] requestOrResponsePacketData = udpClient.Receive(ref remoteEP);
                        {
                            // The indicator bit in byte 0 marks a response; everything else, empty
                            // packets included, is treated as a request.
                            if (requestOrResponsePacketData.Length != 0 && (((byte)PacketTypes.ResponseIndicatorBit) & requestOrResponsePacketData[0]) != 0)
                            {
                                // from the client's point of view it looks like receiving a response to a request it sent before;
                                // but from the server's point of view it looks like receiving a request with a flag indicating
                                // that it is a reponse to the "real" request sent by the server.

                                PendingRequestKey key = new PendingRequestKey(requestOrResponsePacketData, remoteEP);

                                // A key built from the response equals the one built from the
                                // request only if the type with indicator bit, both sequence bytes
                                // and the sender endpoint all match, so a reply from a different
                                // endpoint finds nothing.
                                lock (_pendingRequests)
                                {
                                    PendingRequest pendingRequest;
                                    if (_pendingRequests.TryGetValue(key, out pendingRequest))
                                    {
                                        // Removed before completion, so a later duplicate response
                                        // is ignored and the main thread stops retransmitting.
                                        _pendingRequests.Remove(pendingRequest.Key);
                                        _pendingRequestsLL.Remove(pendingRequest.LinkedListNode);

                                        try
                                        {
                                            // Delay counts from the first transmission and
                                            // includes retransmissions; for example 2500 ms logs
                                            // at needsAttention and 8000 ms at mediumPain.
                                            var delayMs = (TimeNow-pendingRequest.CreationTime).TotalMilliseconds;
                                            if (delayMs < 1000)
                                            {
                                                WriteToLog_deepDetail($"received response to {pendingRequest} delay={delayMs:0.0}ms");
                                            }
                                            else if (delayMs < 3000)
                                            {
                                                WriteToLog_needsAttention($"received response to {pendingRequest} delay={delayMs:0.0}ms");
                                            }
                                            else if (delayMs < 7000)
                                            {
                                                WriteToLog_lightPain($"received response to {pendingRequest} delay={delayMs:0.0}ms");
                                            }
                                            else
                                            {
                                                WriteToLog_mediumPain($"received response to {pendingRequest} delay={delayMs:0.0}ms");
                                            }

                                            pendingRequest.TaskCompletionSource.SetResult(requestOrResponsePacketData);
                                        }
                                        catch (Exception exc)
                                        {
                                            HandleException(exc);
                                        }
                                    }
                                    // there is no known request to which this response corresponds, - just ignore it
                                }
                            }
                            else
                            {
                                // Runs on the receiver thread, so a slow handler delays every
                                // later response.
                                ProcessRequest(
                                    remoteEP,
                                    requestOrResponsePacketData
                                );
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        HandleException(exc);
                    }
                }
            }
        }

        /// <summary>
        /// Sends once, with no tracking or retransmission; errors are only logged.
        /// </summary>
        protected void SendResponse(
            IPEndPoint remoteEP,
            byte[] responsePacketData
        )
        {
            try
            {
                UdpClient udpClient = _udpSocket;
                if (udpClient != null)
                {
                    udpClient.Send(responsePacketData, responsePacketData.Length, remoteEP);
                }
            }
            catch (Exception exc)
            {
                HandleException(exc);
            }
        }

        protected abstract void ProcessRequest(
            IPEndPoint remoteEP,
            byte[] requestPacketData
        );
        private void MainThreadStart()
        {
            while (!_disposing)
            {
                try
                {
                    var now = TimeNow;
                    lock (_pendingRequests)
                    {
                        // The next node is saved before the current one may be removed, so removal
                        // does not break the walk.
                        LinkedListNode<PendingRequest> node = _pendingRequestsLL.First;
                        while (node != null)
                        {
                            var nextNode = node.Next;

                            PendingRequest r = node.Value;

                            // Timeout is checked first, so an expired request is not sent again.
                            if (now > r.TimeoutTime)
                            {
                                _pendingRequestsLL.Remove(r.LinkedListNode);
                                _pendingRequests.Remove(r.Key);
                                try
                                {
                                    WriteToLog_mediumPain($"did not receive response to {r} on timeout {_configuration.RequestTimeoutMs:0.0}ms");
                                    r.TaskCompletionSource.SetException(new CcpRequestTimeoutException($"request {(PacketTypes)r.RequestPacketData[0]} to {r.RemoteEP} timed out after {_configuration.RequestTimeoutMs}ms"));
                                }
                                catch (Exception exc)
                                {
                                    HandleException(exc);
                                }
                            }
                            else if (now > r.NextTransmissionTime)
                            {
                                // Backoff with defaults (500 ms initial, factor 1.3): first send
                                // at 0, first retransmit on the first tick after 500 ms, then gaps
                                // of 650, 845, about 1099 and 1428 ms and so on, each rounded up
                                // to a 100 ms tick, until the request fails at 30000 ms.
                                r.RetransmissionTimeoutMs *= _configuration.RequestRetransmissionTimeoutIncrement;
                                r.NextTransmissionTime = now + TimeSpan.FromMilliseconds(r.RetransmissionTimeoutMs);
                                Transmit(r);
                            }

                            node = nextNode;
                        }
                    }
                }
                catch (Exception exc)
                {
                    HandleException(exc);
                }

                try
                {
                    OnMainThreadTimer100ms();
                }
                catch (Exception exc)
                {
                    HandleException(exc);
                }

                // Fixed sleep, so each cycle takes 100 ms plus the time of the sweep and the
                // timer.
                Thread.Sleep(100);
            }
        }

        protected virtual void OnMainThreadTimer100ms()
        {
        }

        /// <summary>
        /// sends a request and awaits the response; the request is retransmitted until a response arrives or the timeout expires
        /// </summary>
        protected async Task<byte[]> SendRequestAsync(
            IPEndPoint remoteEP,
            byte[] requestPacketData
        )
        {
            // Example: seq32 300 (0x012C) gives byte 1 = 0x2C and byte 2 = 0x01; values repeat
            // every 65536 requests, and the caller's array is changed in place and kept for
            // retransmissions.
            int seq32 = Interlocked.Increment(ref _requestsSequence);
            requestPacketData[1] = (byte)((seq32 & 0xFF));
            requestPacketData[2] = (byte)((seq32 >> 8) & 0xFF);

            var now = TimeNow;

            PendingRequest request = new PendingRequest
            {
                Key = new PendingRequestKey(requestPacketData, remoteEP),
                Seq32 = seq32,
                RemoteEP = remoteEP,
                RequestPacketData = requestPacketData,
                RetransmissionTimeoutMs = _configuration.InitialRequestRetransmissionTimeoutMs,
                LastTimeTransmitted = now,
                CreationTime = now,
                NextTransmissionTime = now + TimeSpan.FromMilliseconds(_configuration.InitialRequestRetransmissionTimeoutMs),
                TimeoutTime = now + TimeSpan.FromMilliseconds(_configuration.RequestTimeoutMs),
            };
            // Both collections change under one lock, so the receiver and the main thread see them
            // in step; Dictionary.Add throws if an equal key is still pending.
            lock (_pendingRequests)
            {
                _pendingRequests.Add(request.Key, request);
                request.LinkedListNode = _pendingRequestsLL.AddLast(request);
                WriteToLog_deepDetail($"sending request {request}. {_pendingRequests.Count} pending requests");
            }

            // The first transmission happens synchronously, before the caller regains control at
            // the await below.
            Transmit(request);

            return await request.TaskCompletionSource.Task;
        }

        /// <summary>
        /// Identifies a request by response type, sequence bytes and remote endpoint; byte 0 is
        /// ORed with the indicator bit, so a key built from a request and one built from its
        /// response compare equal.
        /// </summary>
        private class PendingRequestKey
        {
            private readonly byte ResponsePacketByte0;
            private readonly byte ResponsePacketByte1;
            private readonly byte ResponsePacketByte2;
            private readonly IPEndPoint RemoteEP;
            private readonly int _hashCode;

            public PendingRequestKey(
                byte[] requestOrResponsePacketData,
                IPEndPoint remoteEP
            )
            {
                RemoteEP = remoteEP;

                ResponsePacketByte0 = (byte)((byte)PacketTypes.ResponseIndicatorBit | requestOrResponsePacketData[0]);
                ResponsePacketByte1 = requestOrResponsePacketData[1];
                ResponsePacketByte2 = requestOrResponsePacketData[2];

                // Mixes the endpoint hash with the three bytes, each shifted into its own byte
                // position.
                _hashCode =
                    remoteEP.GetHashCode() ^
                    (ResponsePacketByte0 << 0) ^
                    (ResponsePacketByte1 << 8) ^
                    (ResponsePacketByte2 << 16);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }

            public override bool Equals(object obj)
            {
                PendingRequestKey other = (PendingRequestKey)obj;
                return
                    other.ResponsePacketByte0 == ResponsePacketByte0 &&
                    other.ResponsePacketByte1 == ResponsePacketByte1 &&
                    other.ResponsePacketByte2 == ResponsePacketByte2 &&
                    other.RemoteEP.Equals(RemoteEP);
            }
        }
        /// <summary>
        /// tracks outgoing requests that need to be delivered and serves for delivery timeout promulgation
        /// </summary>
        private class PendingRequest
        {
            public PendingRequestKey Key;
            public Int32 Seq32;
            public byte[] RequestPacketData;
            public IPEndPoint RemoteEP;
            /// <summary>
            /// Completed by whichever path removes the request first: the receiver with the
            /// response, the main thread with a timeout, or Dispose.
            /// </summary>
            public TaskCompletionSource<byte[]> TaskCompletionSource = new TaskCompletionSource<byte[]>();
            public TimeSpan CreationTime;
            public TimeSpan LastTimeTransmitted;
            public TimeSpan NextTransmissionTime;
            public TimeSpan TimeoutTime;
            /// <summary>
            /// Multiplied by RequestRetransmissionTimeoutIncrement after each retransmission.
            /// </summary>
            public Single RetransmissionTimeoutMs;
            /// <summary>
            /// The request's node in _pendingRequestsLL, kept so removing it from the list needs no
            /// search.
            /// </summary>
            public LinkedListNode<PendingRequest> LinkedListNode;

            public override string ToString()
            {
                return $"[{(PacketTypes)RequestPacketData[0]} seq={Seq32} to {RemoteEP}";
            }
        }
        /// <summary>
        /// The dictionary finds responses by key, and the list keeps insertion order for the sweep;
        /// _pendingRequests also serves as the lock for both.
        /// </summary>
        private Dictionary<PendingRequestKey, PendingRequest> _pendingRequests = new Dictionary<PendingRequestKey, PendingRequest>();
        private LinkedList<PendingRequest> _pendingRequestsLL = new LinkedList<PendingRequest>();

        /// <summary>
        /// Errors are logged only; the request stays pending, so the main thread retransmits it or
        /// times it out.
        /// </summary>
        private void Transmit(PendingRequest req)
        {
            try
            {
                UdpClient udpClient = _udpSocket;
                if (udpClient != null)
                {
                    udpClient.Send(req.RequestPacketData, req.RequestPacketData.Length, req.RemoteEP);
                }
            }
            catch (Exception exc)
            {
                HandleException(exc);
            }
        }
    }

    /// <summary>
    /// All times are in milliseconds; by default the first retransmission comes after 500 ms, each
    /// later gap is 1.3 times the previous one, and requests fail after 30 s.
    /// </summary>
    public class CcpHostConfiguration
    {
        public Int32? LocalPort = null; // null=>automatically choose a port to listen on

        public bool AcceptConnections = false;

        public Single RequestTimeoutMs = 30000f;
        public Single InitialRequestRetransmissionTimeoutMs = 500f;
        public Single RequestRetransmissionTimeoutIncrement = 1.3f;
    }
}
