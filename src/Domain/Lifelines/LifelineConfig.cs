/*
 * Holds one lifeline's server configuration, mapped from snake_case JSON names, with Code as an
 * unserialized alias of LifelineCode. The params_json string is parsed lazily on the first typed
 * getter call and its root cached, so all getters share one parse. Each getter returns its default
 * when the params are blank, malformed or not an object, or lack a value of the expected kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Domain.Lifelines;

/// <summary>
/// Serverkonfiguration eines Jokers.
/// </summary>
public sealed class LifelineConfig
{
    [JsonPropertyName("lifeline_code")]
    public string LifelineCode { get; set; } = "";

    [JsonIgnore]
    public string Code
    {
        get => LifelineCode;
        // Assigning null through the alias stores an empty string, so LifelineCode never becomes
        // null this way.
        set => LifelineCode = value ?? "";
    }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("params_json")]
    public string? ParamsJson { get; set; }

    [JsonIgnore]
    private JsonElement? _cachedParams;

    private JsonElement? EnsureParams()
    {
        if (_cachedParams.HasValue)
            return _cachedParams;
        if (string.IsNullOrWhiteSpace(ParamsJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(ParamsJson);
            // Clone detaches the element from the document, which the using statement disposes on
            // return, so the cached copy stays readable.
            _cachedParams = doc.RootElement.Clone();
            return _cachedParams;
        }
        catch
        {
            // Malformed JSON is not cached, so each getter call parses the string again and
            // returns its default.
            return null;
        }
    }

    public double GetDouble(string name, double defaultValue)
    {
        var p = EnsureParams();
        if (p is null || p.Value.ValueKind != JsonValueKind.Object) return defaultValue;
        if (p.Value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
            return d;
        return defaultValue;
    }

    public string GetString(string name, string defaultValue)
    {
        var p = EnsureParams();
        if (p is null || p.Value.ValueKind != JsonValueKind.Object) return defaultValue;
        if (p.Value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
            return el.GetString() ?? defaultValue;
        return defaultValue;
    }

    public bool GetBool(string name, bool defaultValue)
    {
        var p = EnsureParams();
        if (p is null || p.Value.ValueKind != JsonValueKind.Object) return defaultValue;
        if (p.Value.TryGetProperty(name, out var el))
        {
            if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
                return el.GetBoolean();
            // Numbers act as flags when they fit in an int: 1 or 2 give true, 0 gives false. A
            // string such as "true" falls through to the default.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n))
                return n != 0;
        }
        return defaultValue;
    }
}
