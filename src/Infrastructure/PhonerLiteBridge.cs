/*
 * Drives the phoner Lite CLI by sending text lines over TCP to a fixed localhost port: SetNumber
 * then Call to dial, or Wave with a file path to play audio. Every failure is swallowed.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>phoner Lite — Steuerung über die lokale CLI-Schnittstelle (Wählen, Wave einspielen).</summary>
public static class PhonerLiteBridge
{
    private const int DefaultCliPort = 50600;

    /// <param name="command">Nummer + Anbieter.</param>
    public static async Task TryDialAsync(PhoneDialCommand command)
    {
        if (command is null)
            return;
        // Commands for other providers are ignored.
        if (!string.Equals(command.Provider, "phonerlite", System.StringComparison.OrdinalIgnoreCase))
            return;
        var num = (command.Number ?? string.Empty).Trim();
        if (num == string.Empty) return;

        try
        {
            // Task.Run moves the blocking socket calls off the caller's thread.
            await Task.Run(() =>
            {
                // Phoner Lite CLI: SetNumber + Call.
                SendCliCommands(num);
            }).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>Spielt eine WAV-Datei über die phoner-Lite-CLI in die laufende Verbindung ein.</summary>
    public static async Task TryPlayWaveAsync(string wavPath)
    {
        if (string.IsNullOrWhiteSpace(wavPath)) return;
        if (!System.IO.File.Exists(wavPath)) return;
        try
        {
            // The CLI is given an absolute path.
            var full = System.IO.Path.GetFullPath(wavPath);
            await Task.Run(() => { SendCliLine("Wave " + full); }).ConfigureAwait(false);
        }
        catch { }
    }

    private static void SendCliCommands(string number)
    {
        // CR and LF are stripped so the number cannot add extra CLI lines.
        number = number.Replace("\r", string.Empty).Replace("\n", string.Empty);
        SendCliLine("SetNumber " + number);
        SendCliLine("Call");
    }

    /// <summary>
    /// Each line opens its own connection, sends ASCII and closes. A refused connection throws up
    /// to the Try method, which discards the error.
    /// </summary>
    private static void SendCliLine(string line)
    {
        using var tcp = new TcpClient();
        tcp.Connect("127.0.0.1", DefaultCliPort);
        using var ns = tcp.GetStream();
        using var sw = new System.IO.StreamWriter(ns, Encoding.ASCII) { AutoFlush = true };
        sw.WriteLine(line);
    }
}
