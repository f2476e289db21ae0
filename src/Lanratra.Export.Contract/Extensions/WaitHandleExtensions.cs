/*
 * Makes a WaitHandle awaitable with cancellation. A one-shot thread-pool wait and a token
 * registration race to complete one TaskCompletionSource, and only the first TrySetResult counts.
 * A continuation then unregisters both.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanratra.Export.Extensions
{
    public static class WaitHandleExtensions
    {
        /// <summary>True when the handle is signalled, false when the token is cancelled first; never throws on cancellation.</summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken token)
        {
            // Asynchronous continuations keep awaiting code off the thread-pool wait or the Cancel
            // caller that completes the source.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var waitRegistration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) => completion.TrySetResult(true), null, Timeout.Infinite, true);
            var tokenRegistration = token.Register(() => completion.TrySetResult(false));
            completion.Task.ContinueWith(task =>
            {
                waitRegistration.Unregister(null);
                tokenRegistration.Dispose();
            }, TaskScheduler.Default);
            return completion.Task;
        }
    }
}
