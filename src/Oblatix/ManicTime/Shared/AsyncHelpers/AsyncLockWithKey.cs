/*
 * Serializes async work per string key. Each key maps to a one-slot semaphore and a count of the
 * holders and waiters on it. The entry is removed when the count returns to zero, so the map only
 * holds keys in use.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key.
/// </summary>
public class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        // With ignoreCase, "A" and "a" share one lock.
        _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // On a miss, entry is the default tuple, so its count of 0 becomes 1 with a new
            // semaphore.
            semaphore = _locks.TryGetValue(key, out var entry) ? entry.Semaphore : new SemaphoreSlim(1, 1);
            _locks[key] = (semaphore, entry.Users + 1);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled wait removes this caller's count without releasing, because the
            // semaphore was never entered.
            Leave(key, false);
            throw;
        }

        return new Releaser(() => Leave(key, true));
    }

    private void Leave(string key, bool release)
    {
        lock (_locks)
        {
            var (semaphore, users) = _locks[key];
            // The last user removes the entry. The next LockAsync for the key then starts a fresh
            // semaphore.
            if (users == 1) _locks.Remove(key); else _locks[key] = (semaphore, users - 1);
            if (release) semaphore.Release();
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
