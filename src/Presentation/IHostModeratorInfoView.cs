namespace WerWirdMillionaer.Presentation
{
    /// <summary>
    /// Abstraktion für moderatorengesteuerte Hinweise am Hosttisch.
    /// </summary>
    public interface IHostModeratorInfoView
    {
        void SetAudienceModeratorPrimaryInfo(string message);
        void SetAudienceModeratorSecondaryInfo(string message);
        void ClearAudienceModeratorInfo();
    }
}
