/*
 * Holds one candidate's name and city from the JSON fields "name" and "city"; a missing field
 * leaves an empty string.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Candidate pre-game slide (name + city).</summary>
public sealed class CandidateIntroSlideDto
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("city")] public string City { get; set; } = string.Empty;
}
