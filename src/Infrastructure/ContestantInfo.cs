using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Kandidat aus der Lifeline-API (Name und Ort für die Vorstellung).</summary>
public sealed class ContestantInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("city")] public string City { get; set; } = string.Empty;
}
