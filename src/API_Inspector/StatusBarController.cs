/*
 * Drives status bar elements that the view passes in. SetBusy swaps a ready label for three dots
 * that bounce in a staggered wave, and SetRequestInfo sets a line of text. Each busy start builds
 * one storyboard per dot and keeps them in _storyboards, so the next non-busy call can stop them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace API_Inspector
{
    public class StatusBarController : IStatusBarService
    {
        private readonly TextBlock _readyText;
        private readonly StackPanel _busyDots;
        private readonly UIElement _dot1;
        private readonly UIElement _dot2;
        private readonly UIElement _dot3;
        private readonly TextBlock _requestInfoText;
        private readonly List<Storyboard> _storyboards = new();

        public StatusBarController(
            TextBlock readyText,
            StackPanel busyDots,
            UIElement dot1,
            UIElement dot2,
            UIElement dot3,
            TextBlock requestInfoText)
        {
            _readyText = readyText;
            _busyDots = busyDots;
            _dot1 = dot1;
            _dot2 = dot2;
            _dot3 = dot3;
            _requestInfoText = requestInfoText;
        }

        public void SetBusy(bool isBusy)
        {
            if (isBusy)
            {
                _readyText.Visibility = Visibility.Collapsed;
                _busyDots.Visibility = Visibility.Visible;
                StartDotAnimations();
            }
            else
            {
                // Animations are stopped before the dots are hidden, and the list is emptied for
                // the next start.
                StopDotAnimations();
                _busyDots.Visibility = Visibility.Collapsed;
                _readyText.Visibility = Visibility.Visible;
            }
        }

        public void SetRequestInfo(string requestInfo)
        {
            // Null is shown as empty text.
            _requestInfoText.Text = requestInfo ?? string.Empty;
        }

        private void StartDotAnimations()
        {
            _storyboards.Clear();
            _storyboards.Add(AnimateDot(_dot1, 0));
            // The delays of 0, 120 and 240 ms make the wave. The second dot stays at rest until
            // 120 ms, peaks at 320 ms and is back down at 720 ms.
            _storyboards.Add(AnimateDot(_dot2, 120));
            _storyboards.Add(AnimateDot(_dot3, 240));
        }

        private void StopDotAnimations()
        {
            foreach (var sb in _storyboards)
                sb.Stop();
            _storyboards.Clear();
        }

        private static Storyboard AnimateDot(UIElement dot, double delayMs)
        {
            // Forever makes the cycle repeat until StopDotAnimations stops it.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            var anim = new DoubleAnimationUsingKeyFrames();
            Storyboard.SetTarget(anim, dot);
            // The path animates Y on a TranslateTransform held in RenderTransform, so the dot must
            // carry such a transform before the storyboard begins.
            Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

            // Up: at t=delayMs → 0, at t=200+delayMs → -6
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(0 + delayMs))));
            // The dot rises 6 pixels in 200 ms and then falls back by 600 ms after its delay. Every
            // dot repeats on the same 840 ms cycle, the third dot's, so the wave keeps its shape.
            anim.Duration = System.TimeSpan.FromMilliseconds(840);
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(200 + delayMs)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            // Down: at t=600+delayMs → 0
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(600 + delayMs)), new CubicEase { EasingMode = EasingMode.EaseIn }));

            sb.Children.Add(anim);

            // A new TranslateTransform gives the path above a Y property to animate before Begin
            // starts the storyboard.
            dot.RenderTransform = new TranslateTransform();
            sb.Begin();
            return sb;
        }
    }
}
