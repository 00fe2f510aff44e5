/*
 * Each outcome is built by a static factory that fixes its flag combination. Only Allowed sets
 * State and can raise MustChangePassword, while NeedActivation and Denied leave State null.
 * Init-only properties keep every result unchanged after creation.
 */
namespace WerWirdMillionaer.Licensing;

public sealed class LicenseCheckResult
{
    public bool IsAllowed { get; init; }
    /// <summary>
    /// Because IsAllowed and RequiresActivation are both false, a Denied result is told apart from
    /// one that needs activation.
    /// </summary>
    public bool RequiresActivation { get; init; }
    public bool MustChangePassword { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// This is null for NeedActivation and Denied results, so callers check IsAllowed before they
    /// read it.
    /// </summary>
    public LicenseState? State { get; init; }

    public static LicenseCheckResult NeedActivation(string message)
        => new LicenseCheckResult
        {
            IsAllowed = false,
            RequiresActivation = true,
            Message = message
        };

    public static LicenseCheckResult Allowed(string message, LicenseState state, bool mustChangePassword = false)
        => new LicenseCheckResult
        {
            IsAllowed = true,
            RequiresActivation = false,
            MustChangePassword = mustChangePassword,
            Message = message,
            State = state
        };

    public static LicenseCheckResult Denied(string message)
        => new LicenseCheckResult
        {
            IsAllowed = false,
            RequiresActivation = false,
            Message = message
        };
}

public sealed class PasswordChangeResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    public static PasswordChangeResult Succeeded(string message)
        => new PasswordChangeResult { Ok = true, Message = string.IsNullOrWhiteSpace(message) ? "Passwort erfolgreich geändert." : message };

    public static PasswordChangeResult Failed(string message)
        => new PasswordChangeResult { Ok = false, Message = message };
}
