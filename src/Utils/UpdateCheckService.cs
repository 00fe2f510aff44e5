using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI.Shell;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Fragt beim Server die neueste Version für Plattform und Update-Kanal ab und vergleicht sie mit der installierten.
/// Erfolg heißt: kein Update nötig.
/// </summary>
public static class UpdateCheckService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<UpdateCheckCompletedEventArgs> CheckAsync(CancellationToken ct = default)
    {
        var installed = AppVersionInfo.GetInstalledVersion(out var installedTag);
        var bootstrap = ClientBootstrapContext.Current;
        if (bootstrap != null && !bootstrap.UpdatesCheckRequired)
            return new UpdateCheckCompletedEventArgs { InstalledTag = installedTag, Success = true };

        try
        {
            var url = ApiEndpoints.Combine("client_update.php?platform=" + Uri.EscapeDataString(bootstrap?.UpdatePlatform ?? "windows")
                + "&channel=" + Uri.EscapeDataString(UpdateChannelStore.Resolve()));
            var json = await LicensedHttp.GetStringAsync(Http, url, ct).ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<UpdateInfoDto>(json);
            if (dto?.Ok != true)
                return Failed(installedTag, dto?.Error ?? "Die Update-Prüfung wurde vom Server abgelehnt.");
            if (!Version.TryParse((dto.LatestTag ?? string.Empty).TrimStart('v', 'V'), out var latest) || latest <= installed)
                return new UpdateCheckCompletedEventArgs { InstalledTag = installedTag, Success = true, StatusMessage = "Version " + installedTag + " ist aktuell." };
            return Failed(installedTag, "Update auf " + dto.LatestTag + " verfügbar – bitte zuerst aktualisieren.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Failed(installedTag, "Update-Prüfung fehlgeschlagen: " + ex.Message);
        }
    }

    private static UpdateCheckCompletedEventArgs Failed(string installedTag, string message) =>
        new() { InstalledTag = installedTag, Success = false, StatusMessage = message };

    private sealed class UpdateInfoDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("latest_tag")] public string? LatestTag { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
