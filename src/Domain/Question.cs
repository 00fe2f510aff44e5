/*
 * Holds one quiz question with four answer texts and the letter of the correct one, plus the reply
 * wrapper for a next-question request. Every constructor overload funnels into the canonical one.
 * That constructor turns null texts into empty strings, normalizes the correct letter, and takes
 * the level as an int or as a parsed string. The parameterless constructor with init properties
 * skips that normalization, so IsCorrectLetter normalizes both sides itself. NextQuestionResponse
 * offers OkResponse and Fail factories that set every field together.
 */
using WerWirdMillionaer.Domain.Game;

namespace WerWirdMillionaer.Domain
{
    public sealed class Question
    {
        // Required
        public int Id { get; init; }
        public string Text { get; init; } = string.Empty;

        // Answers
        public string A { get; init; } = string.Empty;
        public string B { get; init; } = string.Empty;
        public string C { get; init; } = string.Empty;
        public string D { get; init; } = string.Empty;

        public string Correct { get; init; } = "A"; // "A"|"B"|"C"|"D"

        // Optional
        public string? Key { get; init; }
        public int Level { get; init; }               // 0 if unknown
        public string? Category { get; init; }
        public string? Source { get; init; }
        public string? MediaUrl { get; init; }
        public string? Explanation { get; init; }

        // Convenience
        public AnswerSet Answers => new()
        {
            A = A ?? string.Empty,
            B = B ?? string.Empty,
            C = C ?? string.Empty,
            D = D ?? string.Empty
        };

        // --- Canonical constructor (chars for correct) ---
        public Question(
            int id,
            string text,
            string a,
            string b,
            string c,
            string d,
            string correct,
            int level)
        {
            Id = id;
            Text = text ?? string.Empty;
            A = a ?? string.Empty;
            B = b ?? string.Empty;
            C = c ?? string.Empty;
            D = d ?? string.Empty;

            // A null or blank letter defaults to "A". Anything else is trimmed and uppercased,
            // e.g. " b " becomes "B", and is not checked against A to D.
            Correct = string.IsNullOrWhiteSpace(correct)
                ? "A"
                : correct.Trim().ToUpperInvariant();

            Level = level;
        }

        // --- Constructor overload: correct as char ---
        public Question(
            int id,
            string text,
            string a,
            string b,
            string c,
            string d,
            char correct,
            int level)
            : this(id, text, a, b, c, d, correct.ToString(), level)
        {
        }

        // --- Constructor overload: level as string (parses to int, defaults to 0) ---
        public Question(
            int id,
            string text,
            string a,
            string b,
            string c,
            string d,
            string correct,
            string level)
            : this(id, text, a, b, c, d, correct, TryParseLevel(level))
        {
        }

        // --- Constructor overload: correct char + level string ---
        public Question(
            int id,
            string text,
            string a,
            string b,
            string c,
            string d,
            char correct,
            string level)
            : this(id, text, a, b, c, d, correct.ToString(), TryParseLevel(level))
        {
        }

        public Question()
        {
        }

        /// <summary>
        /// int.TryParse rejects null, blank and non-numeric text, so "7" gives 7 while null or "x"
        /// give 0, the value Level uses for unknown.
        /// </summary>
        private static int TryParseLevel(string? s)
            => int.TryParse(s, out var n) ? n : 0;

        public bool IsCorrectLetter(string? letter)
        {
            if (string.IsNullOrWhiteSpace(letter)) return false;
            letter = letter.Trim().ToUpperInvariant();
            if (letter is not ("A" or "B" or "C" or "D")) return false;
            // Correct is normalized again because objects built through the parameterless
            // constructor keep it as given. An ordinal comparison then matches input " c " against
            // a stored "c".
            return string.Equals(letter, Correct?.Trim().ToUpperInvariant(), System.StringComparison.Ordinal);
        }

        public override string ToString()
        {
            // Texts of up to 60 characters are shown whole. A 61-character text becomes its first
            // 60 characters plus "…".
            var text = (Text?.Length ?? 0) <= 60 ? Text ?? string.Empty : Text![..60] + "…";
            return $"Question(Id={Id}, Level={Level}, Correct={Correct}, Text={text})";
        }
    }

    /// <summary>
    /// Antwort auf die Anfrage nach der naechsten Frage.
    /// </summary>
    public sealed class NextQuestionResponse
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }

        public int Session { get; set; }

        public Question? Question { get; set; }

        public int Level { get; set; }              // Level der Frage (oder Level, das als "next" gedacht ist)
        public int? TotalLevels { get; set; }       // optional
        public bool HasMore { get; set; }           // vom Server gemeldet

        /// <summary>
        /// True when Ok is set, and also when Ok is false but Message is null and a Question is
        /// present.
        /// </summary>
        public bool Success => Ok || (Message == null && Question != null);

        /// <summary>
        /// A missing session becomes 0, and HasMore defaults to true.
        /// </summary>
        public static NextQuestionResponse OkResponse(Question q, int level, int? totalLevels = null, bool hasMore = true, int? session = null, string? message = null)
            => new()
            {
                Ok = true,
                Message = message,
                Session = session.GetValueOrDefault(),
                Question = q,
                Level = level,
                TotalLevels = totalLevels,
                HasMore = hasMore
            };

        /// <summary>
        /// A null or blank message is replaced by "Unknown error", so a failed reply always has a
        /// message and Success stays false.
        /// </summary>
        public static NextQuestionResponse Fail(string message, int level = 0, int? session = null)
            => new()
            {
                Ok = false,
                Message = string.IsNullOrWhiteSpace(message) ? "Unknown error" : message,
                Session = session.GetValueOrDefault(),
                Question = null,
                Level = level,
                TotalLevels = null,
                HasMore = false
            };
    }
}
