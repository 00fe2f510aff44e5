/*
 * Storyboard helpers for shell elements. FadeSlideIn hides an element, shifts it down, and then
 * animates opacity and vertical offset back together with the same timing and easing. PulseOpacity
 * loops an element's opacity between its value at call time and 0.72 for good. Both ignore a null
 * target.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Subtle entrance animation for shell cards (fade + slide).</summary>
public static class ShellEntranceAnimator
{
    public static void FadeSlideIn(UIElement target, double offsetY = 10, int durationMs = 380, int delayMs = 0, Action? onCompleted = null)
    {
        if (target is null)
        {
            return;
        }

        // Start values are set before Begin, so the element stays hidden and offset during any
        // delay. The new transform replaces any RenderTransform the element already has.
        target.Opacity = 0;
        var translate = new TranslateTransform(0, offsetY);
        target.RenderTransform = translate;

        var storyboard = new Storyboard();
        if (onCompleted is not null)
        {
            // Completed fires after both animations end. With the defaults that is 0 + 380 = 380
            // ms.
            storyboard.Completed += (_, _) => onCompleted();
        }

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, target);
        Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
        storyboard.Children.Add(fade);

        var slide = new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(durationMs))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // The slide targets the TranslateTransform object itself, so the property path is just Y.
        Storyboard.SetTarget(slide, translate);
        Storyboard.SetTargetProperty(slide, new PropertyPath(TranslateTransform.YProperty));
        storyboard.Children.Add(slide);

        storyboard.Begin();
    }

    public static void PulseOpacity(UIElement target, int durationMs = 900)
    {
        if (target is null)
        {
            return;
        }

        var storyboard = new Storyboard();
        // AutoReverse with Forever runs from the current opacity down to 0.72 and back. One full
        // cycle takes 2 × 900 = 1800 ms by default, and an element already at 0.72 shows no
        // change.
        var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            target.Opacity,
            KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.72,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs)))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        });

        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(UIElement.OpacityProperty));
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }
}
