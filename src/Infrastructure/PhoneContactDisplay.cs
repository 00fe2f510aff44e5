/*
 * Data model for a contact that can be called, shown to the TV and host screens, with property
 * names mapped to snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Telefon-Kontakt für TV / Moderator-Anzeige.</summary>
public sealed class PhoneContactDisplay {
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("unavailable")]
    public bool Unavailable { get; set; }
}
