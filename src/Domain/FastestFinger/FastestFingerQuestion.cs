/*
 * Holds one fastest-finger question as it arrives in JSON: the session and question ids, the four
 * answer texts and the expected order. Its string members default to empty, so a field missing
 * from the JSON never leaves them null.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Domain.FastestFinger
{
    public sealed class FastestFingerQuestion
    {
        [JsonPropertyName("ff_session")]
        public long FfSession { get; set; }

        [JsonPropertyName("question_id")]
        public int QuestionId { get; set; }

        [JsonPropertyName("frage")]
        public string Frage { get; set; } = string.Empty;

        [JsonPropertyName("a")]
        public string A { get; set; } = string.Empty;

        [JsonPropertyName("b")]
        public string B { get; set; } = string.Empty;

        [JsonPropertyName("c")]
        public string C { get; set; } = string.Empty;

        [JsonPropertyName("d")]
        public string D { get; set; } = string.Empty;

        /// <summary>
        /// Kept as the raw string from the server; nothing here checks it against the four answer
        /// fields.
        /// </summary>
        [JsonPropertyName("correct_order")]
        public string CorrectOrder { get; set; } = string.Empty;
    }
}
