/*
 * Lets playback code treat in-memory server audio and local files alike: it checks whether a
 * reference is available and builds a decoder for buffered bytes based on their extension.
 */
using NAudio.Vorbis;
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure.Audio;

internal static class AudioPlaybackPaths
{
    public static bool IsAvailable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Server references are checked only against ServerAudioBuffer, never against the file
        // system.
        if (ServerAudioBuffer.IsServerRef(path))
            return ServerAudioBuffer.Contains(path);
        return File.Exists(path);
    }

    public static WaveStream OpenWaveStreamFromBytes(byte[] bytes, string extension)
    {
        var stream = new MemoryStream(bytes, writable: false);
        // Normalized so that ".WAV" or " .Ogg " still match; a null or unknown extension is
        // decoded as MP3.
        extension = (extension ?? string.Empty).Trim().ToLowerInvariant();
        return extension switch
        {
            ".wav" => new WaveFileReader(stream),
            ".mp3" => new Mp3FileReader(stream),
            ".ogg" => new VorbisWaveReader(stream, leaveOpen: false),
            _ => new Mp3FileReader(stream)
        };
    }
}
