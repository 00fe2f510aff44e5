namespace WerWirdMillionaer.Utils;

/// <summary>
/// Abstraktion für Text-to-Speech-Ausgabe.
/// </summary>
public interface ISpeechOutput
{
    void SpeakText(string text);
    void SpeakSsml(string ssml);

    /// <summary>
    /// Bricht laufende Ansagen ab.
    /// </summary>
    void Stop();
}
