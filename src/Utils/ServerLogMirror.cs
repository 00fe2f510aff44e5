/*
 * Sends log lines as JSON POSTs to the server's client_log.php endpoint once the client is
 * configured without a master license; with a master license, Configure enables the local log file
 * instead. Mirror starts the send and returns at once, so callers never wait on the network. Any
 * error in building or sending the request is swallowed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Spiegelt <see cref="Log"/>-Zeilen an den Server, sofern keine Master-Lizenz vorliegt.
/// </summary>
public static class ServerLogMirror
{
    /// <summary>
    /// A single client is shared by all sends, and its 5-second timeout bounds how long a pending
    /// send can linger.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private static volatile bool _configured;
    private static volatile bool _isMasterLicense;

    public static bool MirrorsToServer => _configured && !_isMasterLicense;

    /// <summary>
    /// Mit <c>isMasterLicense</c> true: lokale Logdatei, kein Serverversand.
    /// Sonst werden die Zeilen an den Server gespiegelt.
    /// </summary>
    public static void Configure(bool isMasterLicense)
    {
        // The license flag is written before _configured, so a thread that already sees
        // _configured as true also sees the matching license value.
        _isMasterLicense = isMasterLicense;
        _configured = true;
        if (isMasterLicense)
        {
            LocalLogFile.EnableForMasterLicense();
        }
    }

    public static void Mirror(string level, string category, string message)
    {
        try
        {
            if (!_configured || _isMasterLicense)
            {
                return;
            }

            // The returned task is discarded rather than awaited; its own catch keeps exceptions
            // from surfacing as unobserved faults.
            _ = MirrorInternalAsync(level, category, message, isMasterLicense: false);
        }
        catch
        {
            // Logging darf den Ablauf nie blockieren.
        }
    }

    private static async Task MirrorInternalAsync(string level, string category, string message, bool isMasterLicense)
    {
        try
        {
            string url = ApiEndpoints.Combine("client_log.php");
            // Category "audio", in any casing, maps to area client.audio and every other category
            // to client.program. The level is lower-cased, and the machine name plus the OS user
            // name identify the sender.
            string area = string.Equals(category, "audio", StringComparison.OrdinalIgnoreCase)
                ? "client.audio"
                : "client.program";
            var payload = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["level"] = level.ToLowerInvariant(),
                ["category"] = category,
                ["area"] = area,
                ["event"] = "client_log",
                ["message"] = message
            };
            if (isMasterLicense)
            {
                payload["client_name"] = "master";
                payload["context"] = new System.Collections.Generic.Dictionary<string, object>();
            }
            else
            {
                payload["client_name"] = Environment.MachineName;
                payload["context"] = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["os_user"] = Environment.UserName
                };
            }

            string json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            _ = response.IsSuccessStatusCode;
        }
        catch
        {
            // Serverlog ist Zusatzdiagnostik; Netzwerk darf den Client nie stoeren.
        }
    }
}
