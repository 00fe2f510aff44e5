namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Kontext für die Auflösung konkreter Sounds (mit Fallback).
/// </summary>
public sealed class ManifestSoundContext
{
    public ManifestSoundEvent Event { get; init; }

    public int Level { get; init; }

    /// <summary>Slot-Variante (optional).</summary>
    public string VariantKey { get; init; } = string.Empty;

    public string LifelineCode { get; init; } = string.Empty;

    /// <summary>Token für Manifest-Keys: getrimmt, klein geschrieben (z. B. "PHONE" → "phone").</summary>
    public static string NormalizeToken(string? token) =>
        string.IsNullOrWhiteSpace(token) ? string.Empty : token.Trim().ToLowerInvariant();
}
