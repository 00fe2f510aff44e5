/*
 * Short JSON record for one variant in a listing, with id, key, name, lifeline count and an
 * integer active flag. The string fields default to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Domain.Models
{
    public sealed class VariantSummaryDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("vkey")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("lifeline_count")]
        public int LifelineCount { get; set; }

        [JsonPropertyName("is_active")]
        public int IsActive { get; set; }
    }
}
