/*
 * Caches the active game variant in static fields so that callers share one fetched response for
 * up to a maximum age, 60 seconds by default. A stale or empty cache triggers a fetch through
 * ApiGameVariantRepository behind a one-slot semaphore, and freshness is checked again once the
 * semaphore is held. A fetch that exceeds the 3-second limit, throws, or returns an incomplete
 * response leaves the previous cached value, which may be null, as the result. Clear empties the
 * cache so the next call fetches again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Models;

namespace WerWirdMillionaer.Infrastructure
{
    public static class ActiveVariantCache
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly TimeSpan HardTimeout = TimeSpan.FromSeconds(3);
        private static ActiveVariantResponse? _cached;
        private static DateTimeOffset _cachedAt;

        public static async Task<ActiveVariantResponse?> GetAsync(TimeSpan? maxAge = null)
        {
            var age = maxAge ?? TimeSpan.FromSeconds(60);

            if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt <= age)
                return _cached;

            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again under the gate so that a caller who waited while another fetched
                // gets that result instead of fetching a second time.
                if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt <= age)
                    return _cached;

                using var cts = new CancellationTokenSource(HardTimeout);

                try
                {
                    var repo = new ApiGameVariantRepository();
                    var activeTask = repo.GetActiveAsync();
                    // The infinite delay finishes only when cts cancels after 3 s, so WhenAny
                    // works as a race between the fetch and that limit.
                    var completed = await Task.WhenAny(activeTask, Task.Delay(Timeout.Infinite, cts.Token)).ConfigureAwait(false);

                    if (!ReferenceEquals(completed, activeTask))
                        return _cached;

                    var active = await activeTask.ConfigureAwait(false);
                    // Only a response with Ok, a variant and at least one level replaces the
                    // cache; anything else falls through to the old value.
                    if (active?.Ok == true && active.Variant is not null && active.Levels is { Length: > 0 })
                    {
                        _cached = active;
                        _cachedAt = DateTimeOffset.UtcNow;
                        return active;
                    }
                }
                catch
                {
                }

                return _cached;
            }
            finally
            {
                Gate.Release();
            }
        }

        public static void Clear()
        {
            _cached = null;
            _cachedAt = default;
        }
    }
}
