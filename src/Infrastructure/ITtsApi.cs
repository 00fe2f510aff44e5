using WerWirdMillionaer.Domain;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Erzeugt eine Audio-URL für eine einzelne TTS-Einheit.
/// </summary>
public interface ITtsApi
{
    /// <summary>
    /// Generiert eine TTS-Audio-URL.
    /// </summary>
    /// <param name="ssmlOrText">SSML oder Text.</param>
    /// <param name="voiceProfile">Optional.</param>
    Task<string> RenderPhoneAudioUrlAsync(
        string ssmlOrText,
        VoiceProfile? voiceProfile = null
    );
}
