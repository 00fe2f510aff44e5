/*
 * Asks the server whether tutorial hints are on and returns false on any failure, so callers never
 * get an exception from it.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Queries <c>tutorial_hints_status.php</c> for the tutorial hints switch.
/// </summary>
public static class TutorialHintsStatusClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task<bool> FetchEnabledAsync(bool isMasterLicense = false)
    {
        try
        {
            // Master licenses send no query; other licenses pass this machine's name as host_name.
            var qs = isMasterLicense
                ? string.Empty
                : "?host_name=" + Uri.EscapeDataString(Environment.MachineName);
            var url = ApiEndpoints.Combine("tutorial_hints_status.php" + qs);
            var json = await LicensedHttp.GetStringAsync(Http, url).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // True only if the root object has an "enabled" property holding true; a missing
            // property gives false, and a non-boolean value throws and ends in the catch.
            return doc.RootElement.TryGetProperty("enabled", out var en) && en.GetBoolean();
        }
        catch (Exception ex)
        {
            Log.Info("Tutorial hints status fetch failed (non-fatal): {0}", ex.Message);
            return false;
        }
    }
}
