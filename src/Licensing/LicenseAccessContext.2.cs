/*
 * Holds one process-wide access token and its expiry, plus an optional callback that obtains a new
 * token. Apply stores a token taken from a LicenseState, HasValidToken checks it with a one-minute
 * margin, and EnsureValidTokenAsync calls the callback only when that check fails.
 */
using System;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Licensing;

/// <summary>
/// Active signed-session access token for API and resource downloads.
/// </summary>
public static class LicenseAccessContext
{
    public static string? AccessToken { get; private set; }
    public static DateTimeOffset AccessTokenExpiresUtc { get; private set; } = DateTimeOffset.MinValue;

    /// <summary>Silent re-activate bei 401.</summary>
    public static Func<Task<bool>>? RefreshAccessTokenAsync { get; set; }

    public static void Apply(LicenseState? state)
    {
        if (state == null)
            return;

        // A null state or blank token leaves the stored token and expiry unchanged instead of
        // clearing them.
        if (string.IsNullOrWhiteSpace(state.AccessToken))
            return;

        AccessToken = state.AccessToken.Trim();
        AccessTokenExpiresUtc = state.AccessTokenExpiresUtc;
    }

    public static void TryApplyFromState(LicenseState? state)
    {
        if (state == null || string.IsNullOrWhiteSpace(state.AccessToken))
            return;

        Apply(state);
    }

    public static async Task<bool> EnsureValidTokenAsync()
    {
        if (HasValidToken)
            return true;

        var refresh = RefreshAccessTokenAsync;
        if (refresh == null)
            return false;

        // Returns whatever the callback reports; HasValidToken is not checked again afterwards.
        return await refresh().ConfigureAwait(false);
    }

    public static void Clear()
    {
        AccessToken = null;
        AccessTokenExpiresUtc = DateTimeOffset.MinValue;
    }

    public static void InvalidateToken()
    {
        Clear();
    }

    /// <summary>
    /// Example: a token that expires in 45 seconds already counts as invalid here.
    /// </summary>
    public static bool HasValidToken =>
        !string.IsNullOrWhiteSpace(AccessToken) &&
        AccessTokenExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(1);
}
