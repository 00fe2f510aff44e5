/*
 * Display contract for an ad break: teaser, red box and video, with separate hides for the whole
 * break and for the video alone.
 */
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Infrastructure;

namespace WerWirdMillionaer.Presentation;

public interface IAdBreakView
{
    void ShowAdBreakTeaser(AdBreakResult ad);
    void ShowAdBreakRedBox(AdBreakResult ad);
    Task PlayAdBreakVideoAsync(AdBreakResult ad);
    void HideAdBreak();
    void HideAdBreakVideo();
}
