/*
 * Decides whether a downloaded file or byte buffer is audio by looking at its first bytes.
 * Anything shorter than 16 bytes, or anything that starts like markup or JSON, is rejected, and
 * the rest must begin with a known audio signature.
 */
using System;
using System.IO;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Detects JSON/XML/HTML error bodies that are not audio.
/// </summary>
internal static class SoundsetAudioValidation
{
    public static bool IsValidAudioFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            var info = new FileInfo(path);
            if (info.Length < 16)
                return false;
            // Only the first 12 bytes are read, because none of the checked signatures needs more
            // than four.
            Span<byte> head = stackalloc byte[12];
            using var fs = File.OpenRead(path);
            var n = fs.Read(head);
            return n >= 4 && !LooksLikeErrorPayload(head[..n]) && LooksLikeAudio(head[..n]);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsValidAudioPayload(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16)
            return false;
        if (LooksLikeErrorPayload(bytes))
            return false;
        return LooksLikeAudio(bytes);
    }

    /// <summary>
    /// A leading &lt;, { or [ marks an HTML or XML page, or a JSON error body, that was returned in
    /// place of a sound.
    /// </summary>
    private static bool LooksLikeErrorPayload(ReadOnlySpan<byte> bytes)
        => bytes[0] is (byte)'<' or (byte)'{' or (byte)'[';

    /// <summary>
    /// The signatures checked are Ogg, RIFF, an ID3 tag, an MPEG frame sync (0xFF followed by three
    /// high bits set) and FLAC.
    /// </summary>
    private static bool LooksLikeAudio(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 4 && bytes[0] == 'O' && bytes[1] == 'g' && bytes[2] == 'g' && bytes[3] == 'S')
            return true;
        if (bytes.Length >= 4 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')
            return true;
        if (bytes.Length >= 3 && bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3')
            return true;
        if (bytes.Length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)
            return true;
        if (bytes.Length >= 4 && bytes[0] == 'f' && bytes[1] == 'L' && bytes[2] == 'a' && bytes[3] == 'C')
            return true;
        return false;
    }
}
