/*
 * Runs an async operation up to maxAttempts times and retries only on HttpRequestException or
 * TaskCanceledException. After each failure the delay doubles, capped at 8000 ms, and random
 * jitter of up to a quarter of the delay is added.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Exponential-Backoff-Retry fuer transiente HTTP-Fehler (Timeout, Netzwerk).
/// </summary>
public static class RetryPolicy
{
    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        int maxAttempts = 3,
        int initialDelayMs = 250,
        CancellationToken ct = default)
    {
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        }

        int attempt = 0;
        int delay = initialDelayMs;
        var rng = new Random();

        while (true)
        {
            // Checked before every attempt, so a cancellation between retries ends the loop with
            // OperationCanceledException instead of calling the action again.
            ct.ThrowIfCancellationRequested();
            try
            {
                attempt++;
                return await action(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < maxAttempts)
            {
                // With the defaults (3 attempts, 250 ms), the first retry waits 250 plus 0 to 61
                // ms and the second waits 500 plus 0 to 124 ms. The third failure is not caught
                // and reaches the caller. Math.Max keeps the jitter bound at least 1 for delays
                // under 4.
                int jitter = rng.Next(0, Math.Max(1, delay / 4));
                int wait = delay + jitter;
                try
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    throw;
                }

                delay = Math.Min(delay * 2, 8000);
            }
        }
    }

    private static bool IsTransient(Exception ex)
    {
        // HttpRequestException und TaskCanceledException (Timeout) sind transient.
        // Socket/IO-Fehler werden ueber HttpRequestException durchgereicht.
        if (ex is TaskCanceledException) return true;
        if (ex is HttpRequestException) return true;
        return false;
    }

    /// <summary>Convenience-Wrapper, der einen POST als retry-faehige Operation aufruft.
    /// Der HttpContent muss bei jedem Versuch neu erzeugt werden.</summary>
    public static Task<HttpResponseMessage> PostJsonAsync(
        HttpClient http,
        string url,
        string json,
        int maxAttempts = 3,
        int initialDelayMs = 250,
        CancellationToken ct = default)
    {
        return ExecuteAsync(
            async innerCt =>
            {
                // The content is disposed when each attempt finishes, which is why it is built
                // inside the lambda rather than once outside it.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                return await http.PostAsync(url, content, innerCt).ConfigureAwait(false);
            },
            maxAttempts: maxAttempts,
            initialDelayMs: initialDelayMs,
            ct: ct);
    }
}
