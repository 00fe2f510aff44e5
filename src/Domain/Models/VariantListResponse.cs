/*
 * Maps the server's variant list reply: a success flag and the summaries, which stay null when the
 * JSON omits them.
 */
using System.Text.Json.Serialization;
using WerWirdMillionaer.Domain.Abstractions;

namespace WerWirdMillionaer.Domain.Models
{
    public sealed class VariantListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("variants")]
        public VariantSummaryDto[] Variants { get; set; }
    }
}
