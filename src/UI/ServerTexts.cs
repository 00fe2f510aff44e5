using System;
using System.Collections.Generic;

namespace WerWirdMillionaer.UI;

/// <summary>
/// Display texts looked up by key. No server text table is loaded in this build, so a key
/// without an entry is shown as the key itself; arguments fill {0}, {1}, ... placeholders.
/// </summary>
internal static class ServerTexts
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.OrdinalIgnoreCase);

    public static string T(string key, params object?[] args)
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        var text = Texts.TryGetValue(key, out var value) ? value : key;
        if (args == null || args.Length == 0)
            return text;

        try { return string.Format(text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>Currency unit of a variant; "€" when the variant names none (as elsewhere in the game).</summary>
    public static string Currency(string? currency)
        => string.IsNullOrWhiteSpace(currency) ? "€" : currency.Trim();
}
