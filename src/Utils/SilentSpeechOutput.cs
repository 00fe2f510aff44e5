/*
 * A speech output whose methods ignore their input and produce no sound.
 */
namespace WerWirdMillionaer.Utils
{
    public sealed class SilentSpeechOutput : ISpeechOutput
    {
        public void SpeakText(string text) { }
        public void SpeakSsml(string ssml) { }
        public void Stop() { }
    }
}
