namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// An asynchronous lock whose upgradeable read is held by one caller at a time.
/// </summary>
public class AsyncReaderWriterLock
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IDisposable> UpgradeableReadLockAsync(CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
