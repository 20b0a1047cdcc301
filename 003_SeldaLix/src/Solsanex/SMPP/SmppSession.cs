using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Logging;
using Solsanex.SMPP.Metrics;
using Solsanex.SMPP.PDU;


#nullable enable

namespace Solsanex.SMPP
{
    /// <summary>
    /// Provides API to access SMPP session
    /// <para>SMPP session is associated with one SMPP connection</para>
    /// </summary>
    internal class SmppSession : ILogProvider, IDisposable
    {
        private readonly EncodingMapper _encodingMapper;

        /// <summary>
        /// Is object disposed flag
        /// <para>not 0 means disposed object</para>
        /// </summary>
        private int _disposed;

        private readonly ThreadLocal<SmppRequest?> _requestHandler = new ThreadLocal<SmppRequest?>();
        private readonly ThreadLocal<ConcurrentQueue<DelayedRequestTaskCompletionSource>> _delayedRequestQueue = new ThreadLocal<ConcurrentQueue<DelayedRequestTaskCompletionSource>>(CreateDelayedRequestQueue);

        private readonly ConcurrentDictionary<CommandSet, Func<SmppRequest, SmppResponse>> _requestHandlers = new ConcurrentDictionary<CommandSet, Func<SmppRequest, SmppResponse>>();

        /// <summary>
        /// Object that incapsulate handling of SMPP events
        /// </summary>
        internal SmppSessionEvents Events = new SmppSessionEvents();

        /// <summary>
        /// Writes SMPP PDU into underlying stream
        /// </summary>
        private readonly SmppWriter _writer;

        /// <summary>
        /// Gets the task scheduler which being used for tasks which raises
        /// events on incoming PDU.
        /// <para>If not set, then TaskScheduler.Default is using.</para>
        /// </summary>
        public TaskScheduler? ReceiveTaskScheduler { get; set; }

        /// <summary>
        /// Contains session metrics
        /// </summary>
        public ISmppClientMetrics? Metrics { get; private set; }

        /// <summary>
        /// Limitation on amount of PDU requests which can be sent by the session during a time interval.
        /// </summary>
        public LimitRate SendSpeedLimit
        {
            get => _sentRequestsRateGate.Rate;
            set => _sentRequestsRateGate.Rate = value;
        }

        /// <summary>
        /// Limitation on amount of PDU received by the session during a time interval.
        /// </summary>
        public LimitRate ReceiveSpeedLimit
        {
            get => _receivedRequestsRateGate.Rate;
            set => _receivedRequestsRateGate.Rate = value;
        }

        /// <summary>
        /// Generator which is used by current session instance to obtain next available sequence number
        /// used in header of SMPP request PDU.
        /// </summary>
        public ISequenceGenerator SequenceGenerator { get; set; }

        /// <summary>
        /// Timeout on obtaining response for sent request.
        /// </summary>
        public TimeSpan ResponseTimeout { get; set; }

        /// <summary>
        /// Specifies timeout for connection to the SMSC. If timeout is elapsed then <see cref="Connect"/> operation
        /// is canceled and <see cref="Connect"/> method returns NULL.
        /// <para>Default value is <b>20</b> seconds.</para>
        /// </summary>
        /// <remarks>Default value is 20 seconds</remarks>
        public TimeSpan ConnectionTimeout { get; set; }

        /// <summary>
        /// Gets or sets limit of PDU in the queue for received requests and responses
        /// So if queue achive the limitation then new received requests
        /// will be rejected by sending response with error code = ESME_RTHROTTLED
        /// <para>
        /// Default is 200
        /// </para>
        /// </summary>
        public int ReceivedRequestQueueLimit { get; set; }

        /// <summary>
        /// Gets or sets the limit of request PDU in the queue sending to the SMSC.
        /// <para>Default is 200.</para>
        /// </summary>
        public int SendQueueLimit { get; set; }

        /// <summary>
        /// Gets name assigned to session
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// Incomplete outcoming requests collection.
        /// <para>
        /// Key is sequence number.
        /// </para>
        /// </summary>
        internal BlockingDictionary<uint, RequestTaskCompletionSource>? IncompleteOutgoingRequests { get; private set; }

        /// <summary>
        /// Uncompleted incoming request tasks
        /// </summary>
        internal BlockingDictionary<uint, Task>? UnhandledIncomingRequestTasks { get; private set; }

        private readonly AsyncAutoResetEvent _reset = new AsyncAutoResetEvent();

        /// <summary>
        /// Gets <see cref="SmppConnection"/>
        /// </summary>
        internal SmppConnection Connection { get; }

        /// <summary>
        /// Is being used to publish metrics of this session.
        /// </summary>
        private SmppClientMetrics? _metrics;

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancelToken;
        private readonly RateGate _receivedRequestsRateGate;
        private readonly RateGateSlim _sentRequestsRateGate;
        private bool _ownReceiveScheduler;


        internal DateTime LastReset;

        /// <summary>
        /// Initializes current instance
        /// </summary>
        /// <param name="name">Gets name of the session</param>
        /// <param name="connection">An instance of SMPP connection</param>
        internal SmppSession(string? name, SmppConnection connection, EncodingMapper encodingMapper)
        {
            _encodingMapper = encodingMapper;
            Name = name;
            Connection = connection;

            _cancellationTokenSource = new CancellationTokenSource();
            _cancelToken = _cancellationTokenSource.Token;

            ResponseTimeout = TimeSpan.FromSeconds(100);
            ConnectionTimeout = TimeSpan.FromSeconds(20);
            SequenceGenerator = new SequenceGenerator();
            Metrics = _metrics = CreateMetrics();
            _receivedRequestsRateGate = new RateGate();
            _sentRequestsRateGate = new RateGateSlim();
            SendSpeedLimit = LimitRate.NoLimit;
            _writer = new SmppWriter(_encodingMapper);

            SubscribeConnectionEvents(connection);

            Log.ConnectionEstablished(connection);
        }

        internal void RegisterRequestHandler(CommandSet command, Func<SmppRequest, SmppResponse> handler)
        {
            _ = _requestHandlers.TryAdd(command, handler);
        }

        /// <summary>
        /// Subscribes to connecition's events
        /// </summary>
        /// <param name="connection"></param>
        private void SubscribeConnectionEvents(SmppConnection connection)
        {
            connection.Closed += OnConnectionClosed;
            connection.DataReceived += OnDataReceived;
            connection.ReceiveFailed += OnReceiveFailed;
        }

        /// <summary>
        /// Unsubscribes from connection events
        /// </summary>
        /// <param name="connection"></param>
        private void UnsubscribeConnectionEvents(SmppConnection connection)
        {
            connection.Closed -= OnConnectionClosed;
            connection.DataReceived -= OnDataReceived;
            connection.ReceiveFailed -= OnReceiveFailed;
        }

        /// <summary>
        /// Is the method called from request handler code?
        /// </summary>
        public bool IsInRequestHandler => _requestHandler.Value != null;

        /// <summary>
        /// Inform that incoming request handling started
        /// </summary>
        internal void EnterRequestHandler(SmppRequest request)
        {
            _requestHandler.Value = request;
        }

        /// <summary>
        /// Inform that incoming request handling is finished
        /// </summary>
        internal void ExitRequestHandler()
        {
            _requestHandler.Value = null;
        }

        /// <summary>
        /// Blocks the current thread until all incoming messages will be processed.
        /// </summary>
        internal async Task WaitUntilIncomingMessagesHandled()
        {
            var tasks = UnhandledIncomingRequestTasks?.ToArray();
            if (tasks == null)
            {
                return;
            }

            if (_ignoredRequest != null)
            {
                tasks = tasks.Where(t => (SmppRequest)t.AsyncState! != _ignoredRequest).ToArray();
                _ignoredRequest = null;
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Starts data transfer on the connection
        /// </summary>
        internal void StartTransferring()
        {
            if (ReceiveTaskScheduler == null)
            {
                _ownReceiveScheduler = true;
                ReceiveTaskScheduler = TaskScheduler.Default;
            }

            IncompleteOutgoingRequests = new BlockingDictionary<uint, RequestTaskCompletionSource>(SendQueueLimit);
            UnhandledIncomingRequestTasks = new BlockingDictionary<uint, Task>(ReceivedRequestQueueLimit);

            Connection.StartTransferring();
        }


        /// <summary>
        /// Creates instance of <see cref="ConcurrentQueue{T}"/>
        /// </summary>
        /// <returns>Blank queue</returns>
        private static ConcurrentQueue<DelayedRequestTaskCompletionSource> CreateDelayedRequestQueue()
        {
            return new ConcurrentQueue<DelayedRequestTaskCompletionSource>();
        }

        /// <summary>
        /// Implements handling of the <see cref="SmppConnection.Closed"/> event.
        /// </summary>
        /// <param name="connection"></param>
        private async Task OnConnectionClosed(SmppConnection connection)
        {
            UnsubscribeConnectionEvents(connection);
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();

                if (_ownReceiveScheduler && ReceiveTaskScheduler is WorkersTaskScheduler s)
                {
                    s.Dispose();
                    ReceiveTaskScheduler = null;
                }

                await WaitUntilIncomingMessagesHandled()
                    .ConfigureAwait(false);
            }

            Log.Disconnected(this);
            await Events.Close(this).ConfigureAwait(false);
        }

        SmppRequest? _ignoredRequest;

        /// <summary>
        /// Closes the session together with connection.
        /// </summary>
        /// <returns>Task</returns>
        public async Task CloseAsync()
        {
            if (_disposed != 0)
            {
                return;
            }

            if (IsInRequestHandler)
            {
                _ignoredRequest = _requestHandler.Value;
            }

            await Connection
                .CloseAsync()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends request and returns response.
        /// </summary>
        /// <typeparam name="TRequest">Gets type of request PDU.</typeparam>
        /// <typeparam name="TResponse">Gets type of response PDU.</typeparam>
        /// <param name="request">An instance of request PDU.</param>
        /// <returns>Instance of response received from the peer.</returns>
        /// <exception cref="ArgumentNullException">If request is null.</exception>
        /// <exception cref="ObjectDisposedException">If session is disposed.</exception>
        /// <exception cref="SmppException">If request already exists in the queue of uncompleted outgoing requests.</exception>
        /// <exception cref="OperationCanceledException">If response waiting operation is canceled.</exception>
        internal async Task<TResponse> SendRequestAsync<TRequest, TResponse>(TRequest request)
            where TRequest : SmppRequest<TResponse>
            where TResponse : SmppResponse<TRequest>
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            CheckDisposed();

            request.SendStat.Initiated = Stopwatch.GetTimestamp();

            var added = false;
            var removed = false;
            try
            {
                EnsureSequenceNumber(request.Header);

                if (!Connection.IsOpened)
                {
                    var nc = request.CreateResponse(CommandStatus.SMPPCLIENT_NOCONN);
                    Log.SendRequestFailed(this, nc);
                    return nc;
                }

                var tcs = new RequestTaskCompletionSource(request);
                if (!IncompleteOutgoingRequests.TryAdd(request.Header.Sequence, tcs, _cancelToken))
                    throw new SmppException(
                        $"The request PDU with the sequence number {request.Header.Sequence} already exists in uncompleted requests list. Please use unique number for each PDU during one SMPP session.");

                added = true;

                request.SendStat.Started = Stopwatch.GetTimestamp();
                if (IsInRequestHandler) // we are in process of receiving a response. don't block reading task.
                    await SendRequestAfterResponse(request).ConfigureAwait(false);
                else
                    await SendRequestInternal(request, _cancelToken).ConfigureAwait(false);

                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancelToken))
                {
                    var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(ResponseTimeout, tokenSource.Token))
                        .ConfigureAwait(false);
                    if (completedTask == tcs.Task)
                    {
                        tokenSource.Cancel();
                        var r = await tcs.Task.ConfigureAwait(false);
                        removed = true;
                        if (r is GenericNack nr) throw new GenericNackSmppException(request, nr);
                        return (TResponse) r;
                    }

                    if (_cancelToken.IsCancellationRequested)
                    {
                        var resp = request.CreateResponse(CommandStatus.SMPPCLIENT_NOCONN);
                        Log.SendRequestFailed(this, resp);
                        return resp;
                    }
                    else
                    {
                        var resp = request.CreateResponse(CommandStatus.SMPPCLIENT_RCVTIMEOUT);
                        Log.SendRequestFailed(this, resp);
                        return resp;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                var resp = request.CreateResponse(CommandStatus.SMPPCLIENT_NOCONN);
                Log.ReturnResponseOnCanceledRequest(this, resp);
                return resp;
            }
            catch (OperationCanceledException)
            {
                var resp = request.CreateResponse(CommandStatus.SMPPCLIENT_NOCONN);
                Log.ReturnResponseOnCanceledRequest(this, resp);
                return resp;
            }
            catch (Exception ex)
            {
                Log.Error(this, ex, "Failed to send SMPP Request.");
                throw;
            }
            finally
            {
                if (added && !removed) IncompleteOutgoingRequests.TryRemove(request.Header.Sequence, out _);
            }
        }

        /// <summary>
        /// Sends an SMPP request.
        /// </summary>
        /// <param name="request">An SMPP request to send.</param>
        /// <param name="cancellationToken">Token to cancel the operation</param>
        /// <exception cref="ArgumentNullException">If request is null.</exception>
        /// <returns>Instance of a task.</returns>
        internal async Task SendRequestInternal(SmppRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            cancellationToken.ThrowIfCancellationRequested();

            using (await _sentRequestsRateGate.WaitToProceedAsync(cancellationToken).ConfigureAwait(false))
            {
                request.SendStat.BeforeSerialize = Stopwatch.GetTimestamp();
                var data = SerializePDU(request);
                request.SendStat.AfterSerialize = Stopwatch.GetTimestamp();

                cancellationToken.ThrowIfCancellationRequested();

                Log.SendPDU(this, request);
                request.SendStat.PreparedForSend = Stopwatch.GetTimestamp();
                await Events.SendPDU(this, request).ConfigureAwait(false);

                await Connection.SendDataAsync(new ArraySegment<byte>(data), cancellationToken,
                    () => request.SendStat.SendStarted = Stopwatch.GetTimestamp()).ConfigureAwait(false);
                request.SendStat.SendCompleted = Stopwatch.GetTimestamp();
            }

            _metrics?.Sent?.Requests?.Increment();
        }

        /// <summary>
        /// Sends a request after sending of a response to another incoming request that we are processing.
        /// </summary>
        /// <param name="request">An instance of SMPP request.</param>
        /// <returns>Instance of a task</returns>
        internal Task<bool> SendRequestAfterResponse(SmppRequest request)
        {
            var tcs = new DelayedRequestTaskCompletionSource(request);

            _delayedRequestQueue.Value?.Enqueue(tcs);

            return tcs.Task;
        }

        /// <summary>
        /// Sends an SMPP response.
        /// </summary>
        /// <param name="response">Instance of SMPPI response.</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Task</returns>
        public virtual async Task SendResponseAsync(SmppResponse response, CancellationToken cancellationToken = default)
        {
            try
            {
                CheckDisposed();
                if (response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }

                cancellationToken.ThrowIfCancellationRequested();

                var request = response.GetRequest();
                if (request != null) request.ReceiveStat.BeforeSerializeResponse = Stopwatch.GetTimestamp();
                var data = SerializePDU(response);
                if (request != null) request.ReceiveStat.AfterSerializeResponse = Stopwatch.GetTimestamp();

                cancellationToken.ThrowIfCancellationRequested();

                Log.SendPDU(this, response);
                await Events.SendPDU(this, response).ConfigureAwait(false);
                await Connection.SendDataAsync(new ArraySegment<byte>(data), cancellationToken, () =>
                    {
                        if (request != null) request.ReceiveStat.SendResponse = Stopwatch.GetTimestamp();
                    })
                    .ConfigureAwait(false);

                _metrics?.Sent?.Responses?.Increment();
                if (request != null) _metrics?.Received?.Requests?.SetResponseTime(request.GetResponseTime());

                await Events.PDUSent(this, response).ConfigureAwait(false);
            }
            finally
            {
                _ = UnhandledIncomingRequestTasks.TryRemove(response.Header.Sequence, out Task?_);
            }
        }

        /// <summary>
        /// Serializes PDU bytes
        /// </summary>
        /// <param name="pdu"></param>
        /// <returns></returns>
        private byte[] SerializePDU(SmppPDU pdu)
        {
            using var writer = new BufferWriter();

            _writer.WritePDU(pdu, writer);

            var bytes = writer.GetBuffer();
            BufferWriter.WriteUInt32((uint) bytes.Length, bytes, 0);
            return bytes;
        }

        private void EnsureSequenceNumber(SmppHeader header)
        {
            if (header.Sequence == 0)
            {
                if (SequenceGenerator == null)
                    throw new SmppException(
                        "SequenceGenerator is null. Cannot generate sequence number for submitted PDU. Please specify SequenceGenerator or set Sequence number for PDU before sending.");

                header.Sequence = SequenceGenerator.NextSequenceNumber();
            }
        }

        private SmppPDU DeserializeData(ArraySegment<byte> data)
        {
            SmppPDU pdu;
            try
            {
                var reader = new SmppReader(_encodingMapper);
                pdu = reader.ReadPDU(data);
            }
            catch (SmppReaderException ex)
            {
                if (ex.Command.IsResponse() && ex.Status != CommandStatus.ESME_ROK && ex.Sequence > 0)
                {
                    pdu = SmppRequest.CreatePDU(new SmppHeader(ex.Command, ex.Status, ex.Sequence));
                    Log.CorruptedResponse(this, ex);
                }
                else
                {
                    Log.CannotReadPDU(this, ex);
                    pdu = new GenericNack {Header = {Sequence = ex.Sequence, Status = ex.Status}};
                }
            }

            return pdu;
        }

        private void HandleReceivedRequest(SmppRequest request)
        {
            try
            {
                request.ReceiveStat.BeforeRequestHandler = Stopwatch.GetTimestamp();
                SmppResponse? resp = null;

                if (_requestHandlers.TryGetValue(request.Header.Command, out var handler))
                {
                    try
                    {
                        EnterRequestHandler(request);
                        resp = handler(request);
                        request.ReceiveStat.AfterRequestHandler = Stopwatch.GetTimestamp();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(this, ex, "Unable to handle PDU.");
                    }
                    finally
                    {
                        ExitRequestHandler();
                    }
                }
                else
                {
                    Log.HandlerNotFoundForCommand(this, request.Header.Command);
                }

                _ = SendResponseAndDelayedRequests(resp, _delayedRequestQueue.Value, _cancellationTokenSource.Token);
            }
            catch (ObjectDisposedException) // because of closed connection
            {
            }
            catch (Exception ex)
            {
                Log.Error(this, ex, $"Unable to handle PDU. {request}");
            }
        }

        /// <summary>
        /// Sends an SMPP response to a response queue.
        /// </summary>
        /// <param name="resp">An instance of SMPP response.</param>
        /// <param name="delayedRequests">Delayed requests queue</param>
        /// <param name="cancellationToken">The token to cancel async operation</param>
        /// <returns>An instance of task.</returns>
        private async Task SendResponseAndDelayedRequests(SmppResponse? resp, ConcurrentQueue<DelayedRequestTaskCompletionSource>? delayedRequests, CancellationToken cancellationToken)
        {
            try
            {
                if (resp != null)
                {
                    try
                    {
                        await SendResponseAsync(resp, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.CannotSendResponse(this, resp);
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        Log.CannotSendResponse(this, resp);
                        return;
                    }
                }

                if (delayedRequests != null)
                {
                    while (delayedRequests.TryDequeue(out var task))
                    {
                        try
                        {
                            await SendRequestInternal(task.Request, cancellationToken)
                                .ConfigureAwait(false);
                            task.TrySetResult(true);
                        }
                        catch (OperationCanceledException)
                        {
                            task.TrySetCanceled(cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            task.TrySetException(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, ex, $"Unexpected exception in sending response.");
            }
        }

        /// <summary>
        /// Implements handling of the <see cref="SmppConnection.DataReceived"/> event.
        /// </summary>
        /// <param name="connection">An object who has raised the event.</param>
        /// <param name="data">Buffer which contains PDU.</param>
        private async Task OnDataReceived(SmppConnection connection, ArraySegment<byte> data)
        {
            long receiveTimestamp = Stopwatch.GetTimestamp();
            if (data.Array == null) 
            {
                throw new ArgumentNullException(nameof(data));
            }

            Reset();

            if (data.Array[4] == 128)
            {
                _metrics?.Received?.Responses?.Increment();
            }
            else
            {
                _metrics?.Received?.Requests?.Increment();
            }

            var pdu = DeserializeData(data);

            Log.ReceivePDU(this, pdu);

            await Events.ReceivePDU(this, pdu).ConfigureAwait(false);

            if (pdu is SmppResponse resp)
            {
                if (IncompleteOutgoingRequests.TryRemove(resp.Header.Sequence, out var request))
                {
                    request.Request.SendStat.ResponseReceived = Stopwatch.GetTimestamp();
                    _metrics?.Sent?.Requests?.SetResponseTime(request.Request.GetResponseTime());
                    request.SetResponse(resp);
                }
                else
                {
                    Log.CannotFindRequestForResponse(this, resp);
                }

                if (resp is GenericNack)
                {
                    Log.GenericNackReceived(this, resp);
                }

                return;
            }

            if (pdu is SmppRequest req)
            {
                req.ReceiveStat.Received = receiveTimestamp;
                req.ReceiveStat.Deserialized = Stopwatch.GetTimestamp();
                if (IsThrottled(req)) // we have throtling policy enabled
                {
                    var throttledResponse = req.CreateResponse(CommandStatus.ESME_RTHROTTLED);
                    _ = SendResponseAndDelayedRequests(throttledResponse, null, _cancellationTokenSource.Token);
                    return;
                }

                var task = new Task(r => HandleReceivedRequest((SmppRequest) r), req, CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler |
                    TaskCreationOptions.RunContinuationsAsynchronously);

                if (!task.IsCompleted) // trying to workaround exception 'a task has been disposed'
                {
                    UnhandledIncomingRequestTasks.TryAdd(req.Header.Sequence, task, CancellationToken.None);
                    req.ReceiveStat.PreparedForProcessing = Stopwatch.GetTimestamp();
                    task.Start(ReceiveTaskScheduler ?? TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Is request allow to be handled.
        /// </summary>
        /// <param name="pdu">The request to check.</param>
        /// <returns>Boolean value. True if throttling occure.</returns>
        private bool IsThrottled(SmppPDU pdu)
        {
            return ReceiveSpeedLimit != LimitRate.NoLimit &&
                   pdu is SmppRequest &&
                   !(pdu is Bind) &&
                   !(pdu is UnBind) &&
                   !_receivedRequestsRateGate.TryEnter();
        }

        /// <summary>
        /// Implements handling of the <see cref="SmppConnection.ReceiveFailed"/> event.
        /// </summary>
        /// <param name="connection">Object who has raised the event.</param>
        /// <param name="ex">SMPP exception</param>
        private Task OnReceiveFailed(SmppConnection connection, SmppReaderException ex)
        {
            var pdu = new GenericNack {Header = {Sequence = ex.Sequence, Status = ex.Status}};
            return SendResponseAsync(pdu, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Gets string representation of <see cref="SmppSession"/>
        /// </summary>
        public override string ToString() => Connection?.ToString() ?? Name ?? base.ToString();

        /// <summary>
        /// Repeatedly performs specified action with specified period of time until cancel operation is signaled.<para/>
        /// Each invocation of method <see cref="Reset"/> breaks current cycle and wait for a minimum specified timeout.
        /// </summary>
        /// <param name="timeout">Minimum timeout to wait between actions.</param>
        /// <param name="action">Action which perform routine operation.</param>
        internal async Task RunOnTimeout(TimeSpan timeout, Func<SmppSession, Task> action)
        {
            using var timeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancelToken);

            var delayTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);
            var resetTask = _reset.WaitAsync();

            var t = await Task.WhenAny(delayTask, resetTask)
                .ConfigureAwait(false);
            if (t.IsCanceled)
            {
                // quit if cancellation is requested
                return;
            }

            if (t == resetTask)
            {
                // a reset event received
                // cancel timeout delay and create new task
                timeoutCancellationTokenSource.Cancel();
                RunOnTimeout(timeout, action).Forget();
                return;
            }

            await action(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Resets counters for next interval.
        /// </summary>
        internal void Reset()
        {
            LastReset = DateTime.Now;
            _reset.SetAll();
        }

        /// <summary>
        /// Throws the exception <see cref="ObjectDisposedException"/> if object is already disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException"/>
        private void CheckDisposed()
        {
            if (_disposed != 0)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes instance of the object
        /// </summary>
        /// <param name="disposing">True if disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            {
                return;
            }

            if (disposing)
            {
                Metrics = _metrics?.Snapshot();
                _metrics = null;

                Connection.CloseAsync()
                    .GetAwaiter()
                    .GetResult();

                _writer?.Dispose();
                _reset?.Dispose();
                IncompleteOutgoingRequests?.Dispose();
                UnhandledIncomingRequestTasks?.Dispose();
                _cancellationTokenSource?.Dispose();
                _requestHandler.Dispose();
                _delayedRequestQueue.Dispose();
                _receivedRequestsRateGate?.Dispose();
                _sentRequestsRateGate?.Dispose();
                Connection.Dispose();
                Log.Dispose(this);
            }
        }

        /// <summary>
        /// Creates metrics object
        /// </summary>
        /// <returns>Instance of client meterics</returns>
        private SmppClientMetrics CreateMetrics() =>
            new SmppClientMetrics(
                new SmppTransferMetrics(
                    () => Connection?.SentQueueCount ?? 0,
                    new SmppRequestMetrics(
                        () => IncompleteOutgoingRequests?.Count ?? 0),
                    new SmppMessageMetrics()),
                new SmppTransferMetrics(
                    () => UnhandledIncomingRequestTasks?.Count ?? 0,
                    new SmppRequestMetrics(() => UnhandledIncomingRequestTasks?.Count ?? 0),
                    new SmppMessageMetrics())
            );
    }
}
