/*
 * Plain voice settings: an id, a style and SSML rate and pitch, which default to 1.0 and 0.0.
 */
namespace WerWirdMillionaer.Infrastructure
{
    public sealed class VoiceProfile
    {
        public string VoiceId { get; set; } = default!;
        public string Style { get; set; } = default!;
        public SsmlProfile Ssml { get; set; } = default!;
    }

    public sealed class SsmlProfile
    {
        public double Rate { get; set; } = 1.0;
        public double Pitch { get; set; } = 0.0;
    }
}
