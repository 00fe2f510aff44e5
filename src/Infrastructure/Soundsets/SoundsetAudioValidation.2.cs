using System;
using System.IO;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    internal static class SoundsetAudioValidation
    {
        public static bool IsValidAudioFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return false;

                var info = new FileInfo(path);

                // ---------------------------------------------------------
                // Reject any file that is not actual audio data
                // ---------------------------------------------------------

                // 1) Zero / tiny files
                if (info.Length < 16)
                    return false;

                // 2) Read the header => detect HTML / JSON error payloads
                Span<byte> header = stackalloc byte[12];
                using (var fs = File.OpenRead(path))
                {
                    int read = fs.Read(header);
                    if (read < 4)
                        return false;

                    // JSON or HTML starts with <, [ or {
                    if (LooksLikeErrorPayload(header[..read]))
                        return false;

                    // Validate known audio containers
                    return LooksLikeAudio(header[..read]);
                }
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

        // Detects HTML / JSON error bodies returned by the server
        private static bool LooksLikeErrorPayload(ReadOnlySpan<byte> bytes)
        {
            char c = (char)bytes[0];
            return c == '<' || c == '[' || c == '{';
        }

        // Detects WAV / MP3 / OGG / FLAC container magic
        private static bool LooksLikeAudio(ReadOnlySpan<byte> bytes)
        {
            // OGG Vorbis ("OggS")
            if (bytes.Length >= 4 &&
                bytes[0] == 'O' && bytes[1] == 'g' && bytes[2] == 'g' && bytes[3] == 'S')
                return true;

            // WAV ("RIFF")
            if (bytes.Length >= 4 &&
                bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')
                return true;

            // MP3 with ID3 header ("ID3")
            if (bytes.Length >= 3 &&
                bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3')
                return true;

            // MP3 raw MPEG frame sync byte (0xFF)
            if (bytes.Length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)
                return true;

            // FLAC ("fLaC")
            if (bytes.Length >= 4 &&
                bytes[0] == 'f' && bytes[1] == 'L' && bytes[2] == 'a' && bytes[3] == 'C')
                return true;

            return false;
        }
    }
}
