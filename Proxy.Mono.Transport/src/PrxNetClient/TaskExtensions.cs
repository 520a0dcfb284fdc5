/*
 * Extension helpers for tasks: TimeoutAfter races a task against a delay so that callers get a
 * TimeoutException, and the two marshal helpers copy the outcome of an already finished task onto
 * a TaskCompletionSource. The marshal helpers only read the source's final status, so they must be
 * called after the source has completed, for example from a continuation.
 */
using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Completes as the task does, or throws TimeoutException when the task is not done within the timeout.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                // WhenAny hands back whichever task finishes first; if that is the delay, the
                // timeout elapsed first and the original task is left running, not cancelled.
                if (await Task.WhenAny(task, Task.Delay(timeout, cts.Token)) != task)
                    throw new TimeoutException();
                // Cancelling the token stops the pending delay once the task has won the race.
                cts.Cancel();
            }
            // Awaiting the finished task passes on its own exception or cancellation to the
            // caller.
            await task;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            // The cast runs before the status check, so a source that is not a Task<TResult>
            // throws InvalidCastException whatever its state.
            Task<TResult> castedSource = (Task<TResult>)source;
            switch (source.Status) {
                case TaskStatus.Faulted:
                    // The Try methods leave the proxy unchanged if it has already been completed.
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    proxy.TrySetResult(castedSource.Result);
                    break;
                default:
                    // Reached for any status that is not final, such as Running or
                    // WaitingForActivation.
                    throw new InvalidOperationException("Task is not completed.");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void MarshalTaskResultsToBoolean(Task source, TaskCompletionSource<bool> proxy)
        {
            // Same outcome copying as MarshalTaskResults, fixed to bool results.
            Task<bool> castedSource = (Task<bool>)(source);
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    proxy.TrySetResult(castedSource.Result);
                    break;
                default:
                    throw new InvalidOperationException("Task is not completed.");
            }
        }
    }

}
