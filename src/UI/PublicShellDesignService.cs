    /*
     * Fetches a design preset, design tokens and shell asset entries from each discovery API base
     * in turn, and applies them to the running WPF app. TryLoadAndApplyAsync tries the seeds in
     * order and gives each up to MaxAttempts tries with its own timeout. TryParseResponse turns
     * the JSON body into the preset, a token map and an asset map. On a good parse the raw body
     * goes to ServerOriginJson, the tokens are applied through GameThemeContext on the UI
     * dispatcher, and then ShellAssetLoader loads the assets. The first full success returns true;
     * otherwise LastFailureReason keeps the message of the last failure seen.
     */
    using System;
using System.Windows;
using System.Windows.Media;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.UI;
using System.Windows.Media.Animation;
using WerWirdMillionaer.Infrastructure;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using System.Reflection.Metadata;
using WerWirdMillionaer.Utils;
using System.Windows.Threading;
using static WerWirdMillionaer.Utils.BonusEnabled;
using static WerWirdMillionaer.Utils.GameConfigService;
using System.Net.NetworkInformation;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using AForge.Video;
using Microsoft.Win32;
using System.Drawing;            // Bitmap
using Drawing = System.Drawing;  // <- Alias für alles aus System.Drawing
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Laufzeittaugliche Live-Shell aus dem Server (api/client_shell.php).
    /// </summary>
    public static class PublicShellDesignService
    {
        /// <summary>
        /// Reset to null at the start of each load and overwritten by every failure, so after a
        /// false result it describes only the last failed step, not failures on earlier seeds.
        /// </summary>
        public static string? LastFailureReason { get; private set; }
        /// <summary>
        /// The per-attempt limit is enforced by a linked CancellationTokenSource, because the
        /// shared HttpClient has no timeout of its own.
        /// </summary>
        private const int AttemptTimeoutSeconds = 20;
        private const int MaxAttempts = 3;
        /// <summary>
        /// A single static client is shared by all loads; it is built with proxy use off and an
        /// infinite timeout, so only the per-attempt token ends a request.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>
        /// Alle api-Seeds mit eigenem Timeout-Budget. Ohne globalen Gesamt-Cap kann der
        /// Aufrufer bei langsamer Erstkontaktphase (DNS, TLS, WAN) abbrechen, obwohl ein
        /// weiterer Seed IPv4 oder Alternativ-Host erreicht.
        /// </summary>
        public static async Task<bool> TryLoadAndApplyAsync(CancellationToken cancellationToken = default)
        {
            LastFailureReason = null;
            // Seeds are tried in the order ApiEndpoints returns them; a seed is left after its
            // last attempt fails, and the first full success ends the whole search.
            foreach (string apiBase in ApiEndpoints.DiscoveryApiBaseUrls())
            {
                string endpointUrl = ApiEndpoints.CombineForApiBase(apiBase, "client_shell.php");
                // A failed attempt waits attempt seconds before the next one: 1 s after the first,
                // 2 s after the second and none after the third, so one seed costs at most 3 × 20
                // s plus 3 s of waiting.
                for (int attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    try
                    {
                        // Linking to the caller's token lets either the caller or the 20-second
                        // timer cancel this attempt; the source is disposed when the attempt's
                        // scope ends.
                        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        attemptCts.CancelAfter(TimeSpan.FromSeconds(AttemptTimeoutSeconds));
                        using HttpResponseMessage response = await Http.GetAsync(endpointUrl, attemptCts.Token).ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            LastFailureReason = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})";
                            WriteDiag($"seed={apiBase} attempt {attempt}/{MaxAttempts}: {LastFailureReason}");
                            if (attempt < MaxAttempts)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                            break;
                        }

                        // The body read uses the attempt token too, so a slow body counts against
                        // the same 20-second budget as the headers.
                        string json = await response.Content.ReadAsStringAsync(attemptCts.Token).ConfigureAwait(false);
                        // Malformed JSON makes JsonDocument.Parse throw, which lands in the catch
                        // below and is retried like a network error; a well-formed but incomplete
                        // body returns false here instead.
                        if (!TryParseResponse(json, out string preset, out var tokens, out var shellAssets, out string? parseError))
                        {
                            LastFailureReason = parseError ?? "Server-JSON unvollständig.";
                            WriteDiag($"seed={apiBase} attempt {attempt}/{MaxAttempts}: parse failed ({LastFailureReason}), body length={json?.Length ?? 0}");
                            if (attempt < MaxAttempts)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                            break;
                        }

                        // This runs before the application check, so ServerOriginJson receives the
                        // body even when the method then returns false because no WPF application
                        // exists.
                        ServerOriginJson.Apply(json);

                        var app = System.Windows.Application.Current;
                        if (app == null)
                        {
                            LastFailureReason = "WPF-Anwendung nicht initialisiert.";
                            // A missing application, like an empty token context below, ends the
                            // whole search at once, with no retry and no further seed.
                            return false;
                        }

                        // GameThemeContext is changed only on the dispatcher thread; awaiting
                        // without ConfigureAwait resumes on the captured context.
                        await app.Dispatcher.InvokeAsync(() => GameThemeContext.Apply(preset, tokens));
                        // Parsing already guaranteed at least one token, but success is decided by
                        // the context's own count after Apply.
                        if (GameThemeContext.Tokens.Count == 0)
                        {
                            LastFailureReason = "Design-Tokens konnten nicht angewendet werden.";
                            return false;
                        }

                        // Asset loading gets the caller's token, not the attempt token, so the
                        // 20-second limit does not apply to it; on failure the whole attempt is
                        // repeated, including the HTTP fetch and the theme apply.
                        if (!await ShellAssetLoader.TryLoadAndApplyAsync(preset, shellAssets, cancellationToken).ConfigureAwait(true))
                        {
                            LastFailureReason = ShellAssetLoader.LastFailureReason ?? "Shell-Assets konnten nicht geladen werden.";
                            WriteDiag("shell assets failed: " + LastFailureReason);
                            if (attempt < MaxAttempts)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                            break;
                        }

                        WriteDiag($"ok preset={preset} tokens={GameThemeContext.Tokens.Count} assets={shellAssets.Count} api={ApiEndpoints.BaseUrl}");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including the attempt timeout and parse errors, is
                        // recorded and retried; if the caller's token is cancelled while retries
                        // remain, the Task.Delay below throws and the cancellation leaves the
                        // method as an exception.
                        LastFailureReason = ex.Message;
                        WriteDiag($"seed={apiBase} attempt {attempt}/{MaxAttempts}: {ex.GetType().Name}: {ex.Message}");
                        if (attempt < MaxAttempts)
                            await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // Reached only after every seed has used up its attempts.
            return false;
        }

        private static HttpClient CreateHttpClient() =>
            new(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Logging failures are swallowed, so a broken logger cannot turn a diagnostic line into a
        /// failed load.
        /// </summary>
        private static void WriteDiag(string line)
        {
            try
            {
                Log.Warn("PublicShellDesignService: {0}", line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when ok is the JSON literal true and both design_tokens and
        /// shell_assets yield at least one non-blank string value; failureReason names the first
        /// check that failed.
        /// </summary>
        private static bool TryParseResponse(
            string json,
            out string preset,
            out Dictionary<string, string> tokens,
            out Dictionary<string, string> shellAssets,
            out string? failureReason)
        {
            // Fallback used when design_preset is missing, not a string or blank; a value that is
            // present is trimmed.
            preset = "Germany";
            // Keys are case-insensitive, so if two names differ only in case, the later one wins.
            tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            shellAssets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            failureReason = null;

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // Only the JSON literal true passes; a string "true" or the number 1 is rejected.
            if (!root.TryGetProperty("ok", out JsonElement okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                failureReason = "Server meldet ok=false.";
                return false;
            }

            if (root.TryGetProperty("design_preset", out JsonElement presetEl)
                && presetEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(presetEl.GetString()))
            {
                preset = presetEl.GetString()!.Trim();
            }

            if (!root.TryGetProperty("design_tokens", out JsonElement tokensEl) || tokensEl.ValueKind != JsonValueKind.Object)
            {
                failureReason = "Antwort ohne design_tokens.";
                return false;
            }

            // Non-string and blank values are skipped silently; for example {"a":"x","b":5,"c":"
            // "} yields the single token a.
            foreach (JsonProperty prop in tokensEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.String)
                    continue;
                string? val = prop.Value.GetString();
                if (string.IsNullOrWhiteSpace(val))
                    continue;
                tokens[prop.Name] = val;
            }

            if (tokens.Count == 0)
            {
                failureReason = "design_tokens leer.";
                return false;
            }

            // A missing or non-object shell_assets is not rejected here; it leaves the map empty,
            // and the check below turns that into a failure.
            if (root.TryGetProperty("shell_assets", out JsonElement assetsEl) && assetsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty prop in assetsEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.String)
                        continue;
                    string? val = prop.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(val))
                        shellAssets[prop.Name] = val;
                }
            }

            if (shellAssets.Count == 0)
            {
                failureReason = "Antwort ohne shell_assets (Server-Update erforderlich).";
                return false;
            }

            return true;
        }
    }
}
