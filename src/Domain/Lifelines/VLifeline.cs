/*
 * Evaluates a configurable lifeline against the correct answer letter and returns a
 * VLifelineEffect, leaving the screen to the caller. Apply first rejects a used, non-repeatable
 * lifeline or one whose params set accept to false. It then picks a handler by code, ignoring
 * case: fifty-fifty removal, audience or phone suggestion, live audience message, or a generic
 * handler for any other code. Each handler reads options from the optional JSON params with
 * defaults, draws from one Random shared by all instances, and marks the lifeline used.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WerWirdMillionaer.Domain.Lifelines;

/// <summary>
/// Virtueller Joker – liefert Effekt, verändert Benutzeroberfläche nicht (Aufrufer entscheidet).
/// Parameter: <c>multiUse</c> – wiederholbar.
/// </summary>
public sealed class VLifeline
{
    private static readonly Random Rng = new Random();

    public VLifeline(string code, int sortOrder, JsonDocument? @params)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        SortOrder = sortOrder;
        ParamsJson = @params;
    }

    public string Code { get; }
    public int SortOrder { get; }
    public JsonDocument? ParamsJson { get; }

    public bool IsUsed { get; private set; }

    private static char NormalizeLetter(char c) => char.ToUpperInvariant(c);

    /// <summary>
    /// Returns the letters A to D other than the correct one, compared after upper-casing, so 'b'
    /// yields A, C and D. A letter outside A to D leaves all four in the pool.
    /// </summary>
    private static List<char> GetWrongAnswers(char correctAnswer)
    {
        var correct = NormalizeLetter(correctAnswer);
        var wrong = new List<char>();
        foreach (var c in new[] { 'A', 'B', 'C', 'D' })
            if (NormalizeLetter(c) != correct)
                wrong.Add(c);
        return wrong;
    }

    private string? GetString(string key, string? defaultValue)
    {
        if (ParamsJson == null) return defaultValue;
        if (ParamsJson.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return defaultValue;
    }

    private bool GetBool(string key, bool defaultValue)
    {
        if (ParamsJson == null) return defaultValue;
        if (ParamsJson.RootElement.TryGetProperty(key, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    private int GetInt(string key, int defaultValue)
    {
        if (ParamsJson == null) return defaultValue;
        if (ParamsJson.RootElement.TryGetProperty(key, out var v) && v.TryGetInt32(out int n))
            return n;
        return defaultValue;
    }

    private double GetDouble(string key, double defaultValue)
    {
        if (ParamsJson == null) return defaultValue;
        if (ParamsJson.RootElement.TryGetProperty(key, out var v) && v.TryGetDouble(out double n))
            return n;
        return defaultValue;
    }

    /// <summary>
    /// With multiUse true, Apply runs again after IsUsed is set; without it, a second call is
    /// rejected.
    /// </summary>
    private bool EffectivelyRepeatable => GetBool("multiUse", false);

    public VLifelineEffect Apply(char correctAnswer)
    {
        // Rejections return before any handler runs, so they never change IsUsed.
        if (IsUsed && !EffectivelyRepeatable)
            return VLifelineEffect.Rejected(Code, "Dieser Joker wurde bereits verwendet.");

        if (!GetBool("accept", true))
            return VLifelineEffect.Rejected(Code, GetString("message", "Dieser Joker ist nicht verfügbar."));

        return Code switch
        {
            var c when c.Equals("FIFTYFIFTY", StringComparison.OrdinalIgnoreCase) => ApplyFiftyFifty(correctAnswer),
            var c when c.Equals("AUDIENCE", StringComparison.OrdinalIgnoreCase) || c.Equals("PHONE", StringComparison.OrdinalIgnoreCase) => ApplySuggestingLifeline(correctAnswer),
            var c when c.Equals("LIVE_AUDIENCE", StringComparison.OrdinalIgnoreCase) => ApplyLiveAudience(),
            _ => ApplyGeneric(correctAnswer)
        };
    }

    private VLifelineEffect ApplyFiftyFifty(char correctAnswer)
    {
        int disableWanted = GetInt("disable", 2);
        var wrongPool = GetWrongAnswers(correctAnswer);
        // The wanted count is clamped to the pool: with correct answer 'C' and disable 5 it
        // becomes 3, so A, B and D are all removed in random order. A negative value removes none.
        disableWanted = Math.Max(0, Math.Min(disableWanted, wrongPool.Count));
        var disabled = new List<char>();
        for (int i = 0; i < disableWanted && wrongPool.Count > 0; i++)
        {
            // Each picked letter leaves the pool, so no letter is disabled twice.
            int idx = Rng.Next(wrongPool.Count);
            disabled.Add(wrongPool[idx]);
            wrongPool.RemoveAt(idx);
        }

        IsUsed = true;
        return new VLifelineEffect(Code, true, disabled, GetInt("revealStep", 0), GetString("message", "Zwei falsche Antworten werden entfernt."), null);
    }

    private VLifelineEffect ApplySuggestingLifeline(char correctAnswer)
    {
        bool isAudience = Code.Equals("AUDIENCE", StringComparison.OrdinalIgnoreCase);
        double accuracy = GetDouble("accuracy", isAudience ? 0.8 : 0.7);
        var defaultLabel = isAudience ? "Das Publikum" : "Der Telefonjoker";
        string? name = GetString("name", defaultLabel);
        string? msgCorrect = GetString("messageCorrect", "{name} meint, die richtige Antwort sei {letter}.");
        string? msgWrong = GetString("messageWrong", "{name} ist sich unsicher, würde aber zu {letter} tendieren.");

        // Accuracy is a probability: with 0.8, a draw of 0.75 suggests the correct letter and 0.85
        // a random wrong one. The defaults are 0.8 for AUDIENCE and 0.7 for PHONE.
        bool isCorrect = Rng.NextDouble() < accuracy;
        char suggested;
        string msg;

        if (isCorrect)
        {
            suggested = NormalizeLetter(correctAnswer);
            // The {name} and {letter} placeholders are replaced; the correct letter is
            // upper-cased, and wrong letters already come from the A–D pool.
            msg = msgCorrect!.Replace("{name}", name).Replace("{letter}", suggested.ToString());
        }
        else
        {
            var wrong = GetWrongAnswers(correctAnswer);
            suggested = wrong[Rng.Next(wrong.Count)];
            msg = msgWrong!.Replace("{name}", name).Replace("{letter}", suggested.ToString());
        }

        IsUsed = true;
        return new VLifelineEffect(Code, true, Array.Empty<char>(), GetInt("revealStep", 0), msg, suggested);
    }

    private VLifelineEffect ApplyGeneric(char correctAnswer)
    {
        // Unlike fifty-fifty, the generic handler disables nothing by default and has no default
        // message.
        int disableCount = GetInt("disable", 0);
        var wrongPool = GetWrongAnswers(correctAnswer);
        string? msg = GetString("message", null);

        var disabled = new List<char>();
        if (disableCount > 0)
        {
            disableCount = Math.Max(0, Math.Min(disableCount, wrongPool.Count));
            for (int i = 0; i < disableCount && wrongPool.Count > 0; i++)
            {
                int idx = Rng.Next(wrongPool.Count);
                disabled.Add(wrongPool[idx]);
                wrongPool.RemoveAt(idx);
            }
        }

        IsUsed = true;
        return new VLifelineEffect(Code, true, disabled, GetInt("revealStep", 0), msg, null);
    }

    private VLifelineEffect ApplyLiveAudience()
    {
        IsUsed = true;
        // The live audience effect ignores the correct answer and always uses a reveal increment
        // of 0.
        return new VLifelineEffect(Code, true, Array.Empty<char>(), 0, GetString("message", "Eine Person aus dem Publikum wird befragt."), null);
    }
}
