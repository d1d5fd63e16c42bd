/*
 * Lets async code hold a one-slot semaphore across awaits: LockAsync waits for the slot, and the
 * returned releaser frees it when disposed.
 */
namespace Podcasts.AsyncHelpers
{
    /// <summary>
    /// An async mutex: <c>using (await asyncLock.LockAsync())</c>
    /// </summary>
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            return new Releaser(_semaphore);
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            private SemaphoreSlim _semaphore = semaphore;

            /// <summary>
            /// Exchange nulls the field before releasing, so disposing the same releaser twice
            /// releases only once and the count never goes above one.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
