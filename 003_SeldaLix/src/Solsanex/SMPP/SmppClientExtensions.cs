/*
 * Adds retry and batching helpers on top of SmppClient. The connect overloads all funnel into one
 * loop that takes an SmppClientConnectionOptions, built either from a host and port or from an
 * endpoint plus the client's own SSL, certificate, buffer and timeout settings.
 * RetryUntilBindAsync repeats connect-then-bind and throws once attempts run out or the server
 * gives a status it cannot recover from. SubmitBatchAndWaitForDeliveryAsync pairs each submit
 * response with its delivery receipt by MessageId through the client's evDeliverSm event.
 * SubmitWithRepeatAsync resends messages rejected with transient statuses, waiting for the client
 * to be bound again before each resend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
    public static class SmppClientExtensions
    {

        public static Task RetryUntilConnectedAsync(this SmppClient client, string host, int port, TimeSpan retryDelay)
        {
            // With int.MaxValue attempts and no token, this keeps retrying until a connection
            // sticks.
            return RetryUntilConnectedAsync(client, host, port, retryDelay, int.MaxValue, default);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, string host, int port, TimeSpan retryDelay, int retryCount)
        {
            return RetryUntilConnectedAsync(client, host, port, retryDelay, retryCount, default);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, string host, int port, TimeSpan retryDelay, int retryCount, CancellationToken token)
        {
            // The endpoint requests IPv4 (InterNetwork) address resolution for the host name.
            var endPoint = new System.Net.DnsEndPoint(host, port, System.Net.Sockets.AddressFamily.InterNetwork);
            return RetryUntilConnectedAsync(client, endPoint, retryDelay, retryCount, token);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, System.Net.EndPoint endPoint, TimeSpan retryDelay)
        {
            return RetryUntilConnectedAsync(client, endPoint, retryDelay, int.MaxValue, default);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, System.Net.EndPoint endPoint, TimeSpan retryDelay, int retryCount)
        {
            return RetryUntilConnectedAsync(client, endPoint, retryDelay, retryCount, default);
        }

        /// <summary>
        /// Copies the client's connection settings into fresh options so the retry loop connects
        /// the same way the client itself would; anything unset on the client leaves the options at
        /// their own defaults.
        /// </summary>
        public static Task RetryUntilConnectedAsync(this SmppClient client, System.Net.EndPoint endPoint, TimeSpan retryDelay, int retryCount, CancellationToken token)
        {
            SmppClientConnectionOptions options = new SmppClientConnectionOptions()
            {
                RemoteEndPoint = endPoint,
            };

            // SSL is configured only when at least one protocol is enabled, and certificate
            // validation is handed to the client's own callback.
            if (client.EnabledSslProtocols != System.Security.Authentication.SslProtocols.None)
            {
                options.Ssl = new SslConnectionOptions()
                {
                    EnabledSslProtocols = client.EnabledSslProtocols,
                    ValidateCertificate = new System.Net.Security.RemoteCertificateValidationCallback(client.OnServerCertificateValidation),
                };
            }

            if (client.ClientCertificates != null)
            {
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate cert in client.ClientCertificates)
                {
                    options.ClientCertificates.Add(cert);
                }
            }

            // A buffer size of zero or below is ignored, so the options keep their default
            // instead.
            if (client.SendBufferSize.HasValue)
            {
                if (client.SendBufferSize.Value > 0)
                {
                    options.SendBufferSize = client.SendBufferSize.Value;
                }
            }

            if (client.ReceiveBufferSize.HasValue)
            {
                if (client.ReceiveBufferSize.Value > 0)
                {
                    options.ReceiveBufferSize = client.ReceiveBufferSize.Value;
                }
            }

            options.ConnectionTimeout = client.ConnectionTimeout;

            return RetryUntilConnectedAsync(client, options, retryDelay, retryCount, token);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, SmppClientConnectionOptions connectionOptions, TimeSpan retryDelay)
        {
            return RetryUntilConnectedAsync(client, connectionOptions, retryDelay, int.MaxValue);
        }

        public static Task RetryUntilConnectedAsync(this SmppClient client, SmppClientConnectionOptions connectionOptions, TimeSpan retryDelay, int retryCount)
        {
            return RetryUntilConnectedAsync(client, connectionOptions, retryDelay, retryCount, default);
        }

        /// <summary>
        /// Returns without throwing on success and also when attempts run out or the token is
        /// cancelled before an attempt, so callers must check client.Status to tell these apart.
        /// Cancellation during a delay surfaces as a TaskCanceledException from Task.Delay. With
        /// retryCount 3 and every connect failing, it makes three attempts, each followed by
        /// retryDelay, then exits; retryCount 0 makes no attempt at all.
        /// </summary>
        public static async Task RetryUntilConnectedAsync(this SmppClient client, SmppClientConnectionOptions connectionOptions, TimeSpan retryDelay, int retryCount, CancellationToken token)
        {
            int totalRetries = 0;
            while (true)
            {
                if (token.IsCancellationRequested || totalRetries >= retryCount)
                    break;
                if (await client.ConnectAsync(connectionOptions))
                {
                    // Give a chance to initialize the session before continuing to bind.
                    await Task.Delay(500, token);
                    // A connection that drops during the pause counts as a failed attempt and is
                    // retried.
                    if (client.Status != ConnectionStatus.Disconnected)
                    {
                        return;
                    }
                }

                totalRetries++;
                await Task.Delay(retryDelay, token);
            }
        }

        /// <summary>
        /// Unlike the connect loop, this throws when attempts run out. The counter is incremented
        /// before the check, so retryCount 3 allows three passes and the fourth throws
        /// SmppConnectionException. Cancellation throws OperationCanceledException at the top of
        /// each pass or during the delay.
        /// </summary>
        public static async Task<BindResp> RetryUntilBindAsync(this SmppClient client, SmppClientConnectionOptions connectionOptions, string systemId, string password, TimeSpan retryDelay, ConnectionMode connectionMode = ConnectionMode.Transceiver, int retryCount = int.MaxValue, CancellationToken token = default)
        {
            int retriesCount = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                retriesCount++;
                if (retriesCount > retryCount)
                    throw new SmppConnectionException($"Cannot bind to {connectionOptions.RemoteEndPoint}. Retry count exceeded.");

                // A failed connect still uses up an attempt; only the delay follows it.
                if (await client.ConnectAsync(connectionOptions))
                {
                    BindResp resp = await client.BindAsync(systemId, password, connectionMode);
                    if (resp.Header.Status == CommandStatus.ESME_ROK)
                    {
                        // All OK
                        return resp;
                    }
                    else
                    {
                        // A receive timeout or an already-bound reply drops the connection so the
                        // next pass reconnects from scratch, a missing connection just waits and
                        // retries, and any other status is treated as a permanent refusal.
                        switch (resp.Header.Status)
                        {
                            case CommandStatus.SMPPCLIENT_RCVTIMEOUT:
                            case CommandStatus.ESME_RALYBND:
                                await client.DisconnectAsync();
                                break;
                            case CommandStatus.SMPPCLIENT_NOCONN:
                                break;
                            default:
                                throw new SmppConnectionException($"Cannot bind to {connectionOptions.RemoteEndPoint}. Bind Status:  {resp.Header.Status} ");
                        }
                    }
                }
                await Task.Delay(retryDelay, token);
            }
        }

        /// <summary>
        /// Returns one tuple per message in batch order, since Task.WhenAll keeps input order; the
        /// DeliverSm is null when the submit failed or no receipt arrived within deliveryTimeout.
        /// The timeout runs per message, starting once its submit response arrives. A message that
        /// does not request a delivery receipt makes the whole call throw SmppException.
        /// </summary>
        public static async Task<IEnumerable<Tuple<SubmitSmResp, DeliverSm>>> SubmitBatchAndWaitForDeliveryAsync(this SmppClient client, IEnumerable<SubmitSm> batch, TimeSpan deliveryTimeout)
        {
            // Pending waits keyed by the MessageId from the submit response, each holding that
            // response and the completion source its receipt will complete.
            ConcurrentDictionary<string, Tuple<SubmitSmResp, TaskCompletionSource<Tuple<SubmitSmResp, DeliverSm>>>> deliveryTasks = new ConcurrentDictionary<string, Tuple<SubmitSmResp, TaskCompletionSource<Tuple<SubmitSmResp, DeliverSm>>>>();
            // Receipts that arrived before their MessageId was registered in deliveryTasks, parked
            // here until the submitting side picks them up.
            ConcurrentDictionary<string, DeliverSm> delivered = new ConcurrentDictionary<string, DeliverSm>();

            // Runs on the client's receive path. It parks the receipt first and only then
            // completes and unparks it if a wait is already registered, so a receipt that races
            // ahead of registration is not lost; deliveries without a receipt are skipped.
            DeliverSmEventHandler onDeliver = (sender, data) =>
            {
                if (data.Receipt != null)
                {
                    delivered.TryAdd(data.Receipt.MessageId, data);
                    if (deliveryTasks.TryRemove(data.Receipt.MessageId, out var kvp))
                    {
                        kvp.Item2.TrySetResult(Tuple.Create(kvp.Item1, data));
                        delivered.TryRemove(data.Receipt.MessageId, out var _);
                    }
                }
            };

            async Task<Tuple<SubmitSmResp, DeliverSm>> submitAndWaitFunc(SubmitSm sm)
            {
                // RunContinuationsAsynchronously keeps awaiting code from running inline on the
                // thread that completes the source inside the event handler.
                TaskCompletionSource<Tuple<SubmitSmResp, DeliverSm>> tcs = new TaskCompletionSource<Tuple<SubmitSmResp, DeliverSm>>(
                        TaskCreationOptions.RunContinuationsAsynchronously
                    );

                if (sm.SMSCReceipt == SMSCDeliveryReceipt.None)
                {
                    // Faulting this task makes the awaited Task.WhenAll throw, failing the whole
                    // batch.
                    tcs.SetException(new SmppException($"Delivery receipt is not requested for {sm}"));
                    return await tcs.Task;
                }

                // Submit the message first.
                SubmitSmResp resp = await client.SubmitAsync(sm).ConfigureAwait(false);

                if (resp.Header.Status == CommandStatus.ESME_ROK)
                {
                    if (deliveryTasks.TryAdd(resp.MessageId, Tuple.Create(resp, tcs)))
                    {
                        // Once the response is received, we could receive and the DeliverSm before inserting the task into the dictionary.
                        // This method should check the dictionary if the DeliverSm is already received.
                        if (delivered.TryRemove(resp.MessageId, out DeliverSm ds))
                        {
                            // This guards against completing twice: if the handler already took
                            // the entry and completed tcs, this removal fails and SetResult is
                            // skipped. Example: receipt X arrives before TryAdd, so the handler
                            // parks it and finds no wait; here both removals succeed and tcs
                            // completes with X.
                            if (deliveryTasks.TryRemove(resp.MessageId, out var kvp))
                            {
                                tcs.SetResult(Tuple.Create(resp, ds));
                            }
                        }
                    }
                    else
                    {
                        // A MessageId already waiting in this batch fails this message instead of
                        // overwriting the other wait.
                        tcs.SetException(new SmppException($"Cannot add DeliverSm completion task for MessageId '{resp.MessageId}'."));
                    }
                }
                else
                {
                    // No delivery for the failed messages.
                    tcs.SetResult(Tuple.Create(resp, (DeliverSm)null));
                }

                // The delay is cancelled once the receipt wins so its timer does not outlive the
                // wait.
                using (CancellationTokenSource timeoutCancellationTokenSource = new CancellationTokenSource())
                {
                    Task completedTask = await Task.WhenAny(tcs.Task, Task.Delay(deliveryTimeout, timeoutCancellationTokenSource.Token));
                    if (completedTask == tcs.Task)
                    {
                        timeoutCancellationTokenSource.Cancel();
                        return await tcs.Task;
                    }
                    // On timeout the entry stays in deliveryTasks until the finally clears it.
                    // TrySetResult does nothing if a receipt completed tcs in the meantime, and in
                    // that case the real receipt is returned.
                    tcs.TrySetResult(Tuple.Create(resp, (DeliverSm)null));
                    return await tcs.Task;
                }
            }

            // Subscribed before WhenAll enumerates batch.Select, so no message is submitted before
            // receipts can be caught.
            client.evDeliverSm += onDeliver;

            try
            {
                return await Task.WhenAll(batch.Select(submitAndWaitFunc));
            }
            finally
            {
                // Unsubscribe from DeliverSm event after sending all messages.
                client.evDeliverSm -= onDeliver;
                // Clear the dictionary in case of any exception arisen.
                deliveryTasks.Clear();
            }
        }

        #region SMPP 5.0 features

        /// <summary>
        /// Passes CancellationToken.None, so resending goes on until every message gets a response
        /// that is not retried.
        /// </summary>
        public static Task<IEnumerable<SubmitSmResp>> SubmitWithRepeatAsync(this SmppClient client, IEnumerable<SubmitSm> requests, TimeSpan repeatDelay)
        {
            return SubmitWithRepeatAsync(client, requests, repeatDelay, CancellationToken.None);
        }

        /// <summary>
        /// Submits multiple messages to the message queue. 
        /// If an error response the ESME_RTHROTTLED or ESME_RMSGQFUL is received, 
        /// then an additional attempt will be made after waiting for the specified time(repeatDelay).
        /// If ConnectionRecovery property is disabled or throws another exception, the messages that has not received 
        /// a response will not be resend accordingly. 
        /// </summary>
        /// <param name="client"></param>
        /// <param name="requests"></param>
        /// <param name="repeatDelay"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of response from the server.</returns>
        /// <exception cref="InvalidOperationException">ConnectionRecovery is disabled.</exception>
        public static async Task<IEnumerable<SubmitSmResp>> SubmitWithRepeatAsync(this SmppClient client, IEnumerable<SubmitSm> requests, TimeSpan repeatDelay, CancellationToken cancellationToken)
        {
            // Responses come back in the order they settle, not the order of the requests: those
            // accepted or permanently rejected in the first round come first, and resent ones are
            // appended in later rounds.
            if (client.ConnectionRecovery == false)
            {
                throw new InvalidOperationException("The property ConnectionRecovery must be enabled.");
            }

            List<SubmitSmResp> resultResponses = new List<SubmitSmResp>();
            // Copied so the caller's sequence is enumerated once and the list can be replaced by
            // each round's resend set.
            List<SubmitSm> requestsToRepeat = new List<SubmitSm>(requests);
            while (!cancellationToken.IsCancellationRequested && requestsToRepeat.Count > 0)
            {
                // Each round submits every pending message in one call.
                var resps = await client.SubmitAsync(requestsToRepeat).ConfigureAwait(false);

                List<SubmitSmResp> failedResponses = new List<SubmitSmResp>();
                foreach (SubmitSmResp resp in resps)
                {
                    // Once cancellation is seen, this and every later response in the round are
                    // returned as they are, transient failures included.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Do not retry anything, but return all responses to the user.
                        resultResponses.Add(resp);
                        continue;
                    }

                    switch (resp.Header.Status)
                    {
                        // Transient errors that can be restored by re-sending the messages.
                        case CommandStatus.ESME_RTHROTTLED: 
                        case CommandStatus.ESME_RMSGQFUL: 
                            failedResponses.Add(resp);
                            break;
                        default:
                            // Library-specific client statuses in the range 0x1002-0x1004 are repeated as well.
                            if ((uint)resp.Header.Status - 0x1002u <= 2u)
                            {
                                // The unsigned subtraction folds the range check into one
                                // comparison: 0x1003 gives 1 and is retried, 0x1005 gives 3 and is
                                // kept, and any status below 0x1002 wraps to a huge value and is
                                // kept.
                                failedResponses.Add(resp);
                            }
                            else
                            {
                                resultResponses.Add(resp);
                            }
                            break;
                    }
                }
                // Cleared so that when nothing failed, the loop condition ends the loop.
                requestsToRepeat.Clear();

                if (failedResponses.Count > 0)
                {
                    try
                    {
                        // Wait before the sending the messages again.
                        await Task.Delay(repeatDelay, cancellationToken).ConfigureAwait(false);
                        // Blocks the calling thread rather than awaiting, until BoundEvent is set,
                        // so resends wait for the client to be bound again.
                        client.BoundEvent.Wait(cancellationToken);
                        requestsToRepeat = failedResponses.Select(x => 
                        {
                            // Since ProvideSequenceNumber enabled, we should reset the sequence number.
                            x.Request.Header.Sequence = 0;
                            return x.Request;
                        }).ToList();
                    }
                    catch (OperationCanceledException)
                    {
                        // The cancellation was requested during the delay.
                        resultResponses.AddRange(failedResponses);
                        break;
                    }
                }
            }
            return resultResponses;
        }

        /// <summary>
        /// <inheritdoc cref="SubmitWithRepeatAsync(SmppClient, IEnumerable{SubmitSm}, TimeSpan)"/>
        /// </summary>
        /// <param name="client"></param>
        /// <param name="request"></param>
        /// <param name="repeatDelay"></param>
        /// <returns></returns>
        public static async Task<SubmitSmResp> SubmitWithRepeatAsync(this SmppClient client, SubmitSm request, TimeSpan repeatDelay)
        {
            // Gives the final response for the single request; FirstOrDefault yields null only
            // when no response was collected.
            return (await SubmitWithRepeatAsync(client, new SubmitSm[] { request }, repeatDelay).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// <inheritdoc cref="SubmitWithRepeatAsync(SmppClient, IEnumerable{SubmitSm}, TimeSpan, CancellationToken)"/>
        /// </summary>
        /// <param name="client"></param>
        /// <param name="request"></param>
        /// <param name="repeatDelay"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>A response from the server.</returns>
        /// <exception cref="InvalidOperationException">ConnectionRecovery is disabled.</exception>
        public static async Task<SubmitSmResp> SubmitWithRepeatAsync(this SmppClient client, SubmitSm request, TimeSpan repeatDelay, CancellationToken cancellationToken)
        {
            // If the token is already cancelled, the loop never runs and this returns null.
            return (await SubmitWithRepeatAsync(client, new SubmitSm[] { request }, repeatDelay, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        }
        #endregion
    }
}
