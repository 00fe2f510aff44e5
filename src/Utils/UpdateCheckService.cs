/*
 * Checks for and downloads a client update. CheckAsync asks the server for the latest tag for the
 * bootstrap's platform and the stored update channel, then compares it with the installed version.
 * Success means no update is needed. A newer release yields a status message and the server's
 * DownloadUrl. DownloadAsync takes such a result, streams the file into a new temporary folder and
 * returns the updater's start information for the caller to launch. The network, timeout, JSON and
 * I/O failures each method catches become results with Success false and a message.
 */
using System;
using System.Diagnostics;
using System.IO;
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
        // When a bootstrap exists and requires no check, the method reports success without any
        // request. Without a bootstrap the check runs, using the platform "windows".
        if (bootstrap != null && !bootstrap.UpdatesCheckRequired)
            return new UpdateCheckCompletedEventArgs { InstalledTag = installedTag, Success = true };

        try
        {
            // The channel comes from UpdateChannelStore.Resolve, which gives "release" when no
            // channel has been loaded.
            var url = ApiEndpoints.Combine("client_update.php?platform=" + Uri.EscapeDataString(bootstrap?.UpdatePlatform ?? "windows")
                + "&channel=" + Uri.EscapeDataString(UpdateChannelStore.Resolve()));
            var json = await LicensedHttp.GetStringAsync(Http, url, ct).ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<UpdateInfoDto>(json);
            // A reply of ok false, or a body of JSON null, fails with the server's error text or
            // the default refusal.
            if (dto?.Ok != true)
                return Failed(installedTag, dto?.Error ?? "Die Update-Prüfung wurde vom Server abgelehnt.");
            // A leading v or V is stripped, so "v1.3.0" parses as 1.3.0. A missing or unparsable
            // tag counts as up to date, as does an equal or older one. Version treats missing
            // parts as lower, so 1.3 counts as older than 1.3.0.
            if (!Version.TryParse((dto.LatestTag ?? string.Empty).TrimStart('v', 'V'), out var latest) || latest <= installed)
                return new UpdateCheckCompletedEventArgs { InstalledTag = installedTag, Success = true, StatusMessage = "Version " + installedTag + " ist aktuell." };
            // Success is not set here, and DownloadUrl may be null when the server names no
            // download. UpdateCheckPanel downloads only when it is set.
            return new UpdateCheckCompletedEventArgs { InstalledTag = installedTag, StatusMessage = "Update auf " + dto.LatestTag + " verfügbar – bitte zuerst aktualisieren.", DownloadUrl = dto.DownloadUrl };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these exception types are caught; any other one reaches the caller.
            // TaskCanceledException covers both the client timeout and cancellation through the
            // token.
            return Failed(installedTag, "Update-Prüfung fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Lädt das Release, das die Update-Antwort nennt, in einen temporären Ordner und meldet den Fortschritt.
    /// Erfolg trägt den Start des Updaters: Programmordner, geladene Datei und der Prozess, auf dessen Ende er wartet.
    /// </summary>
    public static async Task<UpdateCheckCompletedEventArgs> DownloadAsync(UpdateCheckCompletedEventArgs check, IProgress<string>? progress, CancellationToken ct = default)
    {
        // Expects a check result whose DownloadUrl was filled in by CheckAsync.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, check.DownloadUrl);
            // The request carries the licence authorization, like the check request in CheckAsync.
            LicensedHttp.ApplyAuthorization(request);
            // ResponseHeadersRead returns once the headers arrive, so the body is copied in chunks
            // rather than buffered whole in memory.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which ends in the failure result
            // below.
            response.EnsureSuccessStatusCode();
            // ContentLength is null when the server sends no length; the progress text then
            // switches to kilobytes.
            var total = response.Content.Headers.ContentLength;
            // Each call creates a new uniquely named temporary folder. The file is always named
            // WerWirdMillionaer.exe, whatever the URL says.
            var file = Path.Combine(Directory.CreateTempSubdirectory("wwm-update-").FullName, "WerWirdMillionaer.exe");
            // Both streams are disposed before the updater information is built, so the file is
            // complete and closed when the updater gets it.
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(file))
            {
                var buffer = new byte[81920];
                long done = 0;
                for (int read; (read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    // For example, with total 2,000,000 and 81,920 bytes read, this reports "4 %"
                    // (81920 × 100 / 2000000). With no length, total > 0 is false and it reports
                    // "80 KB". A report is sent after every chunk.
                    progress?.Report("Update wird geladen … " + (total > 0 ? done * 100 / total + " %" : done / 1024 + " KB"));
                }
            }

            // The updater is expected next to the program. It receives the program folder, the
            // downloaded file and this process's id as separate arguments, and ArgumentList quotes
            // each one as needed.
            var updater = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WerWirdMillionaer.Updater.exe"))
            {
                ArgumentList = { AppContext.BaseDirectory, file, Environment.ProcessId.ToString() }
            };
            // Nothing is started here; the caller launches the updater and shuts the program down.
            return new UpdateCheckCompletedEventArgs { InstalledTag = check.InstalledTag, Success = true, StatusMessage = "Update geladen – der Updater installiert es.", UpdaterStart = updater };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // File.Create can throw UnauthorizedAccessException, which is not an IOException and
            // therefore reaches the caller.
            return Failed(check.InstalledTag, "Update-Download fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// The installed tag is kept in failure results as well, so the result still carries the
    /// current version.
    /// </summary>
    private static UpdateCheckCompletedEventArgs Failed(string installedTag, string message) =>
        new() { InstalledTag = installedTag, Success = false, StatusMessage = message };

    private sealed class UpdateInfoDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("latest_tag")] public string? LatestTag { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    }
}
