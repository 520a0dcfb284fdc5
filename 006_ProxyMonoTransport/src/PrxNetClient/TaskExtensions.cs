using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public static class TaskExtensions
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            Task<TResult> castedSource = (Task<TResult>)source;
            switch (source.Status) {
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

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void MarshalTaskResultsToBoolean(Task source, TaskCompletionSource<bool> proxy)
        {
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
