/*
 * Supplies a list of short German trivia sentences about the quiz show, fetched from the German
 * Wikipedia API and topped up from a built-in list when fewer than three usable sentences come
 * back. One shared task holds the load: BeginNewClientSession starts it, or GetFactsAsync starts
 * it lazily, and every caller then awaits the same list. A rotation position is kept as a plain
 * integer in a text file under local application data. A new session starts one past the stored
 * value, and AdvancePersistedIndex records later progress. Gate guards the task and the index,
 * while file errors fall back to 0 or are ignored.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI.Shell;

internal static class ShowFactsService
{
    /// <summary>
    /// Exposed through RotationInterval for callers that rotate the facts; nothing here runs a
    /// timer.
    /// </summary>
    private const int RotationIntervalSeconds = 12;
    private static readonly object Gate = new();
    /// <summary>
    /// Its length is the modulus for the session start index and the source for topping up short
    /// Wikipedia results.
    /// </summary>
    private static readonly string[] FallbackFacts =
    {
        "Die deutsche Ausgabe von „Wer wird Millionär?“ startete am 3. September 1999 auf RTL.",
        "Günther Jauch moderiert die deutsche Ausgabe ununterbrochen seit der ersten Folge.",
        "Das britische Original „Who Wants to Be a Millionaire?“ debütierte 1998 auf ITV.",
        "Die Sendung wurde in über 100 Länder und Territorien lizenziert – eines der erfolgreichsten TV-Formate weltweit.",
        "Keith und Matthew Strachan komponierten die ikonische Titelmusik der Millionenshow.",
        "Die deutsche Ausgabe gewann mehrfach den Bambi und den Deutschen Fernsehpreis.",
        "In Deutschland beträgt die höchste reguläre Gewinnsumme eine Million Euro.",
        "Prominenten-Specials wie „Prominenten-Special“ oder „Das große Jahres-Quiz“ lockern das Format regelmäßig auf.",
        "Viele Kandidaten spenden einen Teil ihres Gewinns an wohltätige Organisationen.",
        "Die Studioproduktion wechselte im Laufe der Jahre zwischen verschiedenen TV-Studios in Deutschland.",
        "RTL sendet die Hauptausgabe traditionell am Abend – oft montags oder dienstags.",
        "„Wer wird Millionär? – Die Millionenshow“ war der Name der ersten deutschen Staffeln.",
        "Der Begriff „Hot Seat“ stammt aus dem englischen Original und bezeichnet den Kandidatenstuhl.",
        "In Österreich und der Schweiz gibt es eigene Ausgaben mit lokalen Moderatoren und Gewinnstufen.",
        "Die Sendung inspirierte zahlreiche Parodien, Spiele-Apps und Heimquiz-Varianten.",
        "Besonders lange Folgen entstanden bei Rekordversuchen und spektakulären Kandidaten-Geschichten.",
        "Günther Jauch wurde für seine Moderation mehrfach als bester Showmaster ausgezeichnet.",
        "Die Millionenshow prägte den deutschen Fernsehabend der 2000er-Jahre maßgeblich mit.",
        "Kandidaten kommen aus allen Altersgruppen und Berufen – vom Schüler bis zum Professor.",
        "In der Corona-Zeit wurden auch Folgen ohne Publikum oder mit reduziertem Studio-Publikum produziert.",
        "Die Musik der Sendung wurde in zahlreichen Medien und Werbespots zitiert oder parodiert.",
        "„Wer wird Millionär?“ hält in vielen Ländern Einschau-Rekorde für Quizsendungen.",
        "Der Produzent Reg Grundmann entwickelte das Format aus einer Idee von David Briggs.",
        "In Deutschland wurden über die Jahre Hunderte von Millionär-Kandidaten im Studio begrüßt.",
        "Die Sendung kombiniert Spannung, Wissen und persönliche Geschichten der Kandidaten.",
        "Spezialfolgen wie „Die schwierigsten Fragen“ oder „Das große Wissen“ variieren das Format.",
        "Der Millionär-Titel ist in Deutschland ein fest etablierter Begriff für großen Quiz-Gewinn.",
        "Viele Gewinner berichten, dass sie sich monatelang auf die Teilnahme vorbereitet haben.",
        "Die deutsche Ausgabe feierte mehrfach Jubiläen mit besonderen Live-Shows und Rückblicken."
    };
    /// <summary>
    /// Joined with '|' so all pages come back from a single query request.
    /// </summary>
    private static readonly string[] WikipediaTitles =
    {
        "Wer wird Millionär?",
        "Günther Jauch",
        "Wer wird Millionär? Die Millionenshow",
        "Who Wants to Be a Millionaire?",
        "Reg Grundmann"
    };
    /// <summary>
    /// Matched case-insensitively as substrings; any hit rejects the sentence in IsUsefulFact.
    /// </summary>
    private static readonly string[] ExcludedFactPhrases =
    {
        "50:50",
        "50/50",
        "falsche Antwort",
        "falschen Antwort",
        "entfernt zwei",
        "Telefonjoker",
        "Publikumsjoker",
        "Sicherheitsstufe",
        "Joker entfernt"
    };
    /// <summary>
    /// One client serves every fetch; exceeding the 8-second timeout throws, which
    /// TryFetchWikipediaFactsAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Null until the first load starts; afterwards only BeginNewClientSession replaces it.
    /// </summary>
    private static Task<IReadOnlyList<string>>? _loadTask;
    private static int _sessionStartIndex;

    /// <summary>New app session: start rotation after the last persisted position.</summary>
    public static void BeginNewClientSession()
    {
        // Stored 28 with 29 fallback facts gives (28 + 1) % 29 = 0; a missing file reads as 0, so
        // the session starts at 1. A fresh uncancellable load also replaces any cached task.
        lock (Gate)
        {
            // Max(1, …) keeps the modulus from being zero.
            _sessionStartIndex = (LoadPersistedIndex() + 1)
                % System.Math.Max(1, FallbackFacts.Length);
            SavePersistedIndex(_sessionStartIndex);
            _loadTask = LoadFactsCoreAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// The token matters only to the call that creates the task; later callers get the cached task
    /// whatever token they pass.
    /// </summary>
    public static Task<IReadOnlyList<string>> GetFactsAsync(CancellationToken cancellationToken = default)
    {
        lock (Gate)
        {
            if (_loadTask is not null)
            {
                return _loadTask;
            }

            _loadTask = LoadFactsCoreAsync(cancellationToken);
            return _loadTask;
        }
    }

    /// <summary>
    /// Non-positive counts are ignored. currentIndex 23 with factCount 24 wraps to 0, which becomes
    /// both the in-memory and the stored position.
    /// </summary>
    public static void AdvancePersistedIndex(int currentIndex, int factCount)
    {
        if (factCount <= 0)
        {
            return;
        }

        int next = (currentIndex + 1) % factCount;
        lock (Gate)
        {
            _sessionStartIndex = next;
            SavePersistedIndex(next);
        }
    }

    public static int RotationInterval => RotationIntervalSeconds;
    /// <summary>
    /// Read under Gate because BeginNewClientSession and AdvancePersistedIndex write it from any
    /// thread.
    /// </summary>
    public static int SessionStartIndex { get { lock (Gate) { return _sessionStartIndex; } } }

    /// <summary>
    /// Three or more Wikipedia sentences are used alone. Otherwise Wikipedia sentences come first,
    /// followed by each fallback fact not already present, so two fetched sentences yield 2 plus up
    /// to 29.
    /// </summary>
    private static async Task<IReadOnlyList<string>> LoadFactsCoreAsync(CancellationToken cancellationToken)
    {
        List<string> wikiFacts = await TryFetchWikipediaFactsAsync(cancellationToken).ConfigureAwait(false);
        if (wikiFacts.Count >= 3)
        {
            return wikiFacts;
        }

        List<string> merged = new(wikiFacts);
        foreach (string fact in FallbackFacts)
        {
            if (!merged.Any(existing => string.Equals(existing, fact, System.StringComparison.Ordinal)))
            {
                merged.Add(fact);
            }
        }

        return merged;
    }

    /// <summary>
    /// Any exception, cancellation included, is caught and logged, and whatever was gathered before
    /// it is still returned, deduplicated and capped.
    /// </summary>
    private static async Task<List<string>> TryFetchWikipediaFactsAsync(CancellationToken cancellationToken)
    {
        List<string> facts = new();
        try
        {
            string titles = string.Join('|', WikipediaTitles);
            // The '|'-joined titles are escaped as a single value; the query asks for plain-text
            // extracts of up to two sentences per page.
            string url = "https://de.wikipedia.org/w/api.php?action=query&format=json&prop=extracts&explaintext=1&exsentences=2&origin=*&titles="
                + System.Uri.EscapeDataString(titles);

            using HttpResponseMessage response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A failed HTTP status returns the empty list without logging.
            if (!response.IsSuccessStatusCode)
            {
                return facts;
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // The response is expected to hold query.pages as an object keyed by page; any other
            // shape yields no facts.
            if (!document.RootElement.TryGetProperty("query", out JsonElement query)
                || !query.TryGetProperty("pages", out JsonElement pages))
            {
                return facts;
            }

            foreach (JsonProperty page in pages.EnumerateObject())
            {
                // Pages without an extract property contribute nothing.
                if (!page.Value.TryGetProperty("extract", out JsonElement extractElement))
                {
                    continue;
                }

                string extract = (extractElement.GetString() ?? string.Empty).Trim();
                foreach (string sentence in SplitIntoFacts(extract))
                {
                    if (IsUsefulFact(sentence))
                    {
                        facts.Add(sentence);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // The logging call is wrapped so a failure inside it cannot escape the fetch.
            try
            {
                Log.Info("ShowFactsService: Wikipedia fetch failed (fallback): {0}", ex.Message);
            }
            catch
            {
            }
        }

        // Distinct keeps the first occurrence in page order, then at most 24 sentences are kept.
        return facts.Distinct(System.StringComparer.Ordinal).Take(24).ToList();
    }

    /// <summary>
    /// Splits at whitespace that follows '.', '!' or '?' and precedes a capital letter or umlaut. A
    /// period after a digit, as in "am 3. September", does not split. Parts under 40 characters are
    /// dropped, and a period is added to parts lacking end punctuation.
    /// </summary>
    private static IEnumerable<string> SplitIntoFacts(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        string[] parts = System.Text.RegularExpressions.Regex.Split(text, @"(?<=(?<!\d)[.!?])\s+(?=[A-ZÄÖÜ])");
        foreach (string part in parts)
        {
            string trimmed = part.Trim();
            if (trimmed.Length < 40)
            {
                continue;
            }

            yield return trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? trimmed : trimmed + ".";
        }
    }

    /// <summary>
    /// A sentence qualifies when it is 40 to 220 characters long, contains no excluded phrase, and
    /// contains at least one topic keyword, all compared case-insensitively.
    /// </summary>
    private static bool IsUsefulFact(string sentence)
    {
        if (sentence.Length < 40 || sentence.Length > 220)
        {
            return false;
        }

        foreach (string phrase in ExcludedFactPhrases)
        {
            if (sentence.Contains(phrase, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return sentence.Contains("Million", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Jauch", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("RTL", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Kandidat", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Quiz", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Gewinn", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Fernseh", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Show", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("1999", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Format", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Moderator", System.StringComparison.OrdinalIgnoreCase)
            || sentence.Contains("Studio", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves to a WWM folder with show_facts_state.txt inside the user's local application data
    /// directory.
    /// </summary>
    private static string StateFilePath()
    {
        string baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(baseDir, "WWM"), "show_facts_state.txt");
    }

    private static int LoadPersistedIndex()
    {
        try
        {
            string path = StateFilePath();
            if (!File.Exists(path))
            {
                return 0;
            }

            string raw = File.ReadAllText(path).Trim();
            // "5" with a trailing newline trims to 5, while "-3" or non-numeric text yields 0, as
            // does any I/O error.
            return int.TryParse(raw, out int index) && index >= 0 ? index : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The folder is created on demand, and write failures are swallowed, so the position then
    /// lives only in memory.
    /// </summary>
    private static void SavePersistedIndex(int index)
    {
        try
        {
            string path = StateFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, index.ToString());
        }
        catch
        {
        }
    }
}
