/*
 * Turns the server's lifeline fields into audience-lifeline decisions for the UI. The phase comes
 * from LifelineSubphase or from the payload's phase/subphase string and is normalized to one of
 * five names; the order of those names in Phases gives a rank, and ResolveMonotonicAudiencePhase
 * uses it to refuse backward steps. Percentages are read from the payload, either as a
 * four-element array or as an A–D object, with numbers or numeric strings rounded to int.
 * ResolveAudienceFinalizeResult picks between server and cached percentages and skips uniform
 * placeholders. Null or non-object payloads give null, "-" or the fallback value instead of
 * throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Liest den Publikumsjoker-Anteil aus <c>lifeline_active</c>, <c>lifeline_subphase</c> und <c>lifeline_payload</c>
/// (Phase read → vote → result → done, Prozente A–D, eingefrorene Prozente, Abspieldauer des Ergebnisses).
/// </summary>
internal static class AudienceLifelineUiParser
{
    /// <summary>
    /// The array index is the rank: none=0, read=1, vote=2, result=3, done=4.
    /// </summary>
    private static readonly string[] Phases = { "none", "read", "vote", "result", "done" };

    /// <summary>Joker-Phase normiert auf none/read/vote/result/done; fremder aktiver Joker ergibt none.</summary>
    public static string ResolveAudiencePhase(ServerGameState state)
    {
        // An empty value counts as the audience lifeline; only an explicitly different lifeline
        // gives "none".
        var active = (state.LifelineActive ?? string.Empty).Trim();
        if (active.Length > 0 && !string.Equals(active, "AUDIENCE", StringComparison.OrdinalIgnoreCase))
            return "none";

        var raw = state.LifelineSubphase;
        // A blank subphase falls back to the payload's "phase" string, then to "subphase".
        if (string.IsNullOrWhiteSpace(raw))
            raw = ReadString(state.LifelinePayload, "phase") ?? ReadString(state.LifelinePayload, "subphase");
        return NormalizePhase(raw);
    }

    private static string NormalizePhase(string? raw)
    {
        // Matching ignores case and whitespace, e.g. " Voting " gives "vote"; null, empty or
        // unknown text gives "none".
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "read": case "reading": case "intro": return "read";
            case "vote": case "voting": return "vote";
            case "result": case "results": case "reveal": return "result";
            case "done": case "finished": case "complete": case "completed": return "done";
            default: return "none";
        }
    }

    public static int GetPhaseRank(string? phase)
    {
        var idx = Array.IndexOf(Phases, (phase ?? string.Empty).Trim().ToLowerInvariant());
        // Unknown names rank 0, the same as "none".
        return idx < 0 ? 0 : idx;
    }

    /// <summary>Phase springt innerhalb eines Jokers nicht zurück (z. B. veraltetes <c>result</c> nach <c>done</c>).</summary>
    public static string ResolveMonotonicAudiencePhase(string? lastPhase, string serverPhase)
    {
        var serverRank = GetPhaseRank(serverPhase);
        // Example: last "done" (4) and server "result" (3) keeps "done". Server "none" (rank 0)
        // always passes, so a reset is never held back.
        if (string.IsNullOrEmpty(lastPhase) || serverRank == 0 || serverRank >= GetPhaseRank(lastPhase))
            return serverPhase;
        return lastPhase;
    }

    /// <summary>Ergebnis aus <c>result</c> bzw. <c>percents</c>/<c>total_voters</c> im Payload; sonst null.</summary>
    public static AudienceResult? ParseServerAudienceResult(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } p)
            return null;

        // Percents nested under a "result" object are preferred; otherwise the payload's top level
        // is used.
        var source = p.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.Object ? r : p;
        if (!source.TryGetProperty("percents", out var pe))
            return null;
        var percents = ReadPercents(pe);
        if (percents == null)
            return null;

        // "total_voters" is looked up in the chosen source, then at the top level, and defaults to
        // 0.
        var voters = ReadInt(source, "total_voters") ?? ReadInt(p, "total_voters") ?? 0;
        return new AudienceResult { Percents = percents, TotalVoters = voters };
    }

    /// <summary>
    /// Needs exactly four non-negative values with a positive sum, so [0,0,0,0] fails.
    /// </summary>
    public static bool HasAudiencePercents(AudienceResult? result) =>
        result?.Percents is { Length: 4 } p && p.All(v => v >= 0) && p.Sum() > 0;

    /// <summary>Vom UI eingefrorene Prozente (<c>cached_percents</c>), solange der Server sie mitschickt.</summary>
    public static int[]? TryReadCachedPercents(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } p)
            return null;
        return p.TryGetProperty("cached_percents", out var c) ? ReadPercents(c) : null;
    }

    /// <summary>Platzhalter wie 25/25/25/25: alle Balken gleich.</summary>
    public static bool IsUniformPlaceholderPercents(int[]? percents) =>
        percents is { Length: > 1 } p && p.All(v => v == p[0]);

    /// <summary>
    /// Example: 40/30/20/10 with 57 voters gives "40/30/20/10|57"; equal percents and voter counts
    /// give equal keys.
    /// </summary>
    public static string BuildAudienceResultKey(AudienceResult? result)
    {
        if (result?.Percents is not { Length: > 0 } p)
            return string.Empty;
        return string.Join("/", p) + "|" + result.TotalVoters.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>In result/done (oder per <c>force_finalize</c>) wird das Ergebnis endgültig gezeigt.</summary>
    public static bool ShouldForceAudienceFinalize(string phase, JsonElement? payload) =>
        phase is "result" or "done" || ReadBool(payload, "force_finalize");

    /// <summary>Server-Prozente bevorzugt; ein Platzhalter weicht den eingefrorenen Prozenten.</summary>
    public static AudienceResult? ResolveAudienceFinalizeResult(AudienceResult? result, int[]? cachedPercents)
    {
        // Example: server 25/25/25/25 and cached 50/20/20/10 returns the cached values with the
        // server's voter count. With no valid cache the server placeholder is still returned. With
        // neither source valid the result is null.
        var hasServer = HasAudiencePercents(result);
        if (hasServer && !IsUniformPlaceholderPercents(result!.Percents))
            return result;

        var cachedValid = cachedPercents is { Length: 4 } c && c.Sum() > 0 && !IsUniformPlaceholderPercents(c);
        if (cachedValid)
            return new AudienceResult { Percents = cachedPercents!.ToArray(), TotalVoters = result?.TotalVoters ?? 0 };

        return hasServer ? result : null;
    }

    public static int TryReadResultPlayMs(JsonElement? payload, int fallbackMs)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } p)
            return fallbackMs;
        var ms = ReadInt(p, "result_play_ms");
        // A zero, negative, missing or non-numeric value falls back to fallbackMs.
        return ms is > 0 ? ms.Value : fallbackMs;
    }

    /// <summary>Kurzform des Payloads fürs Log.</summary>
    public static string DescribePayload(JsonElement? payload)
    {
        // Both a null JsonElement? and an Undefined or Null element give "-".
        if (payload is not { } p || p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return "-";
        if (p.ValueKind != JsonValueKind.Object)
            return Shorten(p.GetRawText(), 120);

        var sb = new StringBuilder("{");
        foreach (var prop in p.EnumerateObject())
        {
            // A length above 1 means a property already follows the opening brace, so a separator
            // is needed.
            if (sb.Length > 1)
                sb.Append(' ');
            sb.Append(prop.Name).Append('=').Append(Shorten(prop.Value.GetRawText(), 60));
            // The limit is checked after appending, so the text can pass 400 characters by one
            // entry before the ellipsis.
            if (sb.Length > 400)
            {
                sb.Append(" …");
                break;
            }
        }

        return sb.Append('}').ToString();
    }

    private static string Shorten(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

    private static int[]? ReadPercents(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            var values = e.EnumerateArray().Select(ToInt).ToArray();
            // Arrays must hold exactly four convertible entries; any other count or any bad entry
            // gives null.
            return values.Length == 4 && values.All(v => v.HasValue) ? values.Select(v => v!.Value).ToArray() : null;
        }

        if (e.ValueKind == JsonValueKind.Object)
        {
            var letters = new[] { "A", "B", "C", "D" };
            // Letter keys are accepted in upper or lower case. Extra keys are ignored, but a
            // missing or unconvertible letter makes the whole result null.
            var values = letters.Select(l => e.TryGetProperty(l, out var v) || e.TryGetProperty(l.ToLowerInvariant(), out v) ? ToInt(v) : null).ToArray();
            return values.All(v => v.HasValue) ? values.Select(v => v!.Value).ToArray() : null;
        }

        return null;
    }

    private static int? ToInt(JsonElement v)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                // Non-integral numbers go through Math.Round's default to-even rounding: 33.5
                // becomes 34 and 32.5 becomes 32.
                return v.TryGetInt32(out var i) ? i : (int)Math.Round(v.GetDouble());
            case JsonValueKind.String:
                // Parsed with the invariant culture without thousands separators, so "33.3" gives
                // 33 while "33,3" gives null.
                return double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    ? (int)Math.Round(d)
                    : null;
            default:
                return null;
        }
    }

    private static int? ReadInt(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) ? ToInt(v) : null;

    private static string? ReadString(JsonElement? payload, string key) =>
        payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static bool ReadBool(JsonElement? payload, string key) =>
        payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
}
