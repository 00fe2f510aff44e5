using WerWirdMillionaer.Infrastructure;

namespace WerWirdMillionaer.Presentation
{
    /// <summary>
    /// Abstraktion fuer die direkt im Siegfrage-Finale stattfindende Zuschauer-Werbepause.
    /// </summary>
    public interface IAudienceAdBreakView
    {
        void ShowAudienceAdQuestion(AdBreakResult ad);
        void HideAudienceAdQuestion();
        System.Threading.Tasks.Task PlayAudienceAdVideoAsync(AdBreakResult ad);
        void HideAudienceAdVideo();
    }
}
