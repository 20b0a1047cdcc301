/*
 * Async helpers that race a task against a timer. TimeoutAfter either throws TimeoutException or
 * returns a fallback response when time runs out. SetResponseOnCancel completes a
 * TaskCompletionSource from a builder when a token is cancelled. Forget attaches a continuation to
 * a task that is not awaited. No timeout method cancels the original task; it keeps running after
 * the timeout is reported.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Solsanex.SMPP.Common
{
    internal static class TaskExtensions
    {
        internal static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout, string message = "The operation has timed out.")
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(
                            task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)
                        ).ConfigureAwait(false);
                if (completedTask == task)
                {
                    // Cancelling the delay releases its timer once the task has won the race.
                    timeoutCancellationTokenSource.Cancel();
                    return await task.ConfigureAwait(false);  // Very important in order to propagate exceptions
                }
                // Timed out: the task is left running and is not awaited here.
                throw new TimeoutException(message);
            }
        }
        internal static async Task TimeoutAfter(this Task task, TimeSpan timeout, string message = "The operation has timed out.")
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(
                            task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)
                        ).ConfigureAwait(false);
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await task.ConfigureAwait(false);  // Very important in order to propagate exceptions
                    return;
                }
                throw new TimeoutException(message);
            }
        }

        internal static IDisposable SetResponseOnCancel<TResponse>(this TaskCompletionSource<TResponse> tcs, Func<TResponse> responseBuilder, CancellationToken cancelToken)
        {
            if (responseBuilder == null)
            {
                throw new ArgumentNullException(nameof(responseBuilder));
            }
            // If the token is already cancelled, the callback runs at once. TrySetResult does
            // nothing if the source has already completed. Disposing the returned registration
            // removes the callback.
            return cancelToken.Register(() => tcs.TrySetResult(responseBuilder()));
        }

        internal static async Task<TResponse> TimeoutAfter<TResponse>(this Task<TResponse> task, TimeSpan timeout, Func<TResponse> responseBuilder)
        {
            if (responseBuilder == null)
            {
                throw new ArgumentNullException(nameof(responseBuilder));
            }

            using (var tokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, tokenSource.Token)).ConfigureAwait(false);
                if (completedTask == task)
                {
                    tokenSource.Cancel();
                    return await task.ConfigureAwait(false);
                }

                // On timeout the builder's response is returned instead of an exception, and the
                // task keeps running.
                return responseBuilder();
            }
        }
        internal static void Forget(this Task task)
        {
            // The continuation runs only if the task faults, and it does nothing.
            task.ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
