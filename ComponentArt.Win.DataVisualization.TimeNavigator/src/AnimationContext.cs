/*
 * Moves a viewport time range smoothly by animating a double progress property from 0 to 1 with a
 * cubic ease-out storyboard. Each progress change interpolates the start and end times linearly,
 * in ticks, between the saved from and to ranges and raises ViewportTimeRangeChanged. SetViewport
 * jumps straight to a range and raises the same event. The storyboard reference is held while
 * running, which is what IsAnimating reports, and is cleared on completion before
 * AnimationCompleted fires.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    internal class AnimationContext : DependencyObject
    {
        /// <summary>
        /// Identifies the AnimationProgress dependency property.
        /// </summary>
        public static readonly DependencyProperty AnimationProgressProperty =
            DependencyProperty.Register(
            "AnimationProgress",
            typeof(double),
            typeof(AnimationContext),
            new PropertyMetadata(
                0.0,
                OnAnimationProgressChanged));

        /// <summary>
        /// Endpoints captured when an animation starts; the from pair is also reported as the old
        /// range in every ViewportTimeRangeChanged event, including those raised by SetViewport.
        /// </summary>
        private DateTime fromViewportStart;
        private DateTime fromViewportEnd;
        private DateTime toViewportStart;
        private DateTime toViewportEnd;
        private Storyboard storyboard;

        /// <summary>
        /// Occurs when the viewport changed.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<TimeRange> ViewportTimeRangeChanged;

        /// <summary>
        /// Occurs when the viewport animation completed.
        /// </summary>
        public event EventHandler AnimationCompleted;

        /// <summary>
        /// Gets or sets the progress of animation
        /// </summary>
        public double AnimationProgress
        {
            get { return (double)GetValue(AnimationProgressProperty); }
            set { SetValue(AnimationProgressProperty, value); }
        }

        private static void OnAnimationProgressChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            AnimationContext ac = (AnimationContext)o;
            ac.OnAnimationProgressChanged((double)e.OldValue, (double)e.NewValue);
        }

        private void OnAnimationProgressChanged(double oldValue, double newValue)
        {
            // Zero is skipped, so resetting progress at the start of an animation raises nothing.
            // Example: with the start moving forward by 10 hours, progress 0.5 places it 5 hours
            // after the from start; the easing shapes progress over time, not this interpolation.
            if (newValue > 0)
            {
                ViewportStartTime = fromViewportStart + new TimeSpan((long)Math.Round((toViewportStart - fromViewportStart).Ticks * newValue));
                ViewportEndTime = fromViewportEnd + new TimeSpan((long)Math.Round((toViewportEnd - fromViewportEnd).Ticks * newValue));

                OnViewportTimeRangeChanged();
            }
        }

        public DateTime ViewportStartTime { get; set; }

        public DateTime ViewportEndTime { get; set; }

        public bool IsAnimating
        {
            get { return storyboard != null; }
        }

        /// <summary>
        /// Sets viewport time range
        /// </summary>
        public void SetViewport(DateTime viewportStart, DateTime viewportEnd)
        {
            // Raises the event only on a real change; a running storyboard is not stopped, so its
            // next progress change overwrites this range.
            if (ViewportStartTime != viewportStart || ViewportEndTime != viewportEnd)
            {
                ViewportStartTime = viewportStart;
                ViewportEndTime = viewportEnd;

                OnViewportTimeRangeChanged();
            }
        }

        /// <summary>
        /// Animates the viewport time range
        /// </summary>
        /// <param name="viewportStart">Start time of viewport time range</param>
        /// <param name="viewportEnd">End time of viewport time range</param>
        /// <param name="durationMs">Duration of animation</param>
        public void AnimateViewport(DateTime viewportStart, DateTime viewportEnd, int durationMs)
        {
            // A target equal to the current range starts no animation and leaves any running one
            // in place.
            if (ViewportStartTime != viewportStart || ViewportEndTime != viewportEnd)
            {
                // start value of time range
                fromViewportStart = ViewportStartTime;
                fromViewportEnd = ViewportEndTime;

                // end value of time range
                toViewportStart = viewportStart;
                toViewportEnd = viewportEnd;

                // Resets progress for the new run; this raises no event because only values above
                // zero interpolate.
                AnimationProgress = 0;

                // Detaching keeps a superseded storyboard's completion from clearing the new one
                // or raising AnimationCompleted.
                if (storyboard != null)
                {
                    storyboard.Completed -= Storyboard_Completed;
                }

                storyboard = new Storyboard();
                DoubleAnimation animation = new DoubleAnimation()
                {
                    EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseOut },
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(durationMs)
                };
                storyboard.Children.Add(animation);
                // Targets this object's AnimationProgress property by path.
                Storyboard.SetTargetProperty(animation, new PropertyPath("AnimationProgress"));
                Storyboard.SetTarget(animation, this);
                storyboard.Completed += Storyboard_Completed;

                storyboard.Begin();
            }
        }

        void Storyboard_Completed(object sender, EventArgs e)
        {
            // Cleared before the event so handlers already see IsAnimating as false.
            storyboard = null;
            OnAnimationCompleted();
        }

        private void OnViewportTimeRangeChanged()
        {
            var handler = ViewportTimeRangeChanged;
            if (handler != null)
            {
                // Old value is the saved from range, new value is the current viewport.
                handler(this, new RoutedPropertyChangedEventArgs<TimeRange>(
                    new TimeRange(fromViewportStart, fromViewportEnd),
                    new TimeRange(ViewportStartTime, ViewportEndTime)));
            }
        }

        private void OnAnimationCompleted()
        {
            var handler = AnimationCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
