/*
 * Parses JSON text and passes the trimmed api_base_url and site_base_url strings to
 * ApiEndpoints.ApplyFromServer. A key that is missing, not a string, or blank is passed as null.
 */
using System;
using System.Text.Json;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Liest <c>api_base_url</c> und <c>site_base_url</c> aus JSON und uebernimmt sie in die API-Endpunkte.
/// </summary>
public static class ServerOriginJson
{
    public static void Apply(string json)
    {
        // Invalid JSON, or a root that is not an object, is swallowed here, and ApplyFromServer is
        // then not called.
        try
        {
            using var doc = JsonDocument.Parse(json);
            Apply(doc.RootElement);
        }
        catch { }
    }

    public static void Apply(JsonElement root)
    {
        string? api = ReadString(root, "api_base_url");
        string? site = ReadString(root, "site_base_url");
        ApiEndpoints.ApplyFromServer(api, site);
    }

    private static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? s = v.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
