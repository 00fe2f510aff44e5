/*
 * Receives the revealed outcome of a fastest-finger round from JSON: the session, the expected
 * order, the winner and one row per submitted answer, each with its submission time and a
 * correctness flag.
 */
using System;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Domain.FastestFinger
{
    public sealed class FastestFingerResult
    {
        [JsonPropertyName("ff_session")]
        public long FfSession { get; set; }

        [JsonPropertyName("correct_order")]
        public string CorrectOrder { get; set; } = string.Empty;

        [JsonPropertyName("winner")]
        public string Winner { get; set; } = string.Empty;

        /// <summary>
        /// Starts as a shared empty array rather than null, so callers can loop over it when the
        /// JSON has no answers.
        /// </summary>
        [JsonPropertyName("answers")]
        public FastestFingerAnswerRow[] Answers { get; set; } = Array.Empty<FastestFingerAnswerRow>();

        /// <summary>
        /// Unlike the other strings here it has no empty default, so it stays null when the JSON
        /// omits it.
        /// </summary>
        [JsonPropertyName("revealed_at")]
        public string RevealedAt { get; set; }
    }

    public sealed class FastestFingerAnswerRow
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("answer")]
        public string Answer { get; set; } = string.Empty;

        /// <summary>
        /// Kept as the raw string from the JSON and not parsed here.
        /// </summary>
        [JsonPropertyName("submitted_at")]
        public string SubmittedAt { get; set; } = string.Empty;

        [JsonPropertyName("is_correct")]
        public bool IsCorrect { get; set; }
    }
}
