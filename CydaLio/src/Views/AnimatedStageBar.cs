/*
 * Draws a pill-shaped progress bar that eases toward a target percentage and, while active, sweeps
 * a soft highlight across the filled part. SetState clamps and stores the target, then subscribes
 * OnRendering to CompositionTarget.Rendering through UpdateHook. Each frame moves _value
 * exponentially toward _target, advances the highlight, samples the UI frame rate and requests a
 * redraw, which OnRender draws. The subscription is dropped once the bar is inactive and settled,
 * or when the control unloads.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views
{
    public sealed class AnimatedStageBar : FrameworkElement
    {
        /// <summary>
        /// Frames counted over windows of at least half a second, clamped to 1..240; stays at 60
        /// until the first window completes and only updates while the bar is hooked.
        /// </summary>
        public double CurrentUiFps { get; private set; } = 60.0;

        private static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(40, 100, 116, 139)));
        private static readonly Brush FillBrush = Freeze(new LinearGradientBrush(
            Color.FromRgb(2, 132, 199), Color.FromRgb(34, 197, 94), 0));

        /// <summary>
        /// Displayed percentage, moved toward _target a step each frame; both stay within 0..100.
        /// </summary>
        private double _value;
        private double _target;
        private bool _active;
        /// <summary>
        /// Guards the static Rendering event against double subscription or unsubscription.
        /// </summary>
        private bool _hooked;
        private double _shimmerPos;
        private TimeSpan _lastFrame;
        private int _frameCount;
        private TimeSpan _fpsWindowStart;

        public AnimatedStageBar()
        {
            // Unhooking here stops the static Rendering event from keeping this control referenced
            // and redrawing after it leaves the tree.
            Unloaded += (_, _) => UpdateHook(false);
        }

        public void SetState(double percent, bool active)
        {
            // NaN becomes 0, and 130 becomes 100.
            _target = Math.Clamp(double.IsNaN(percent) ? 0 : percent, 0, 100);
            _active = active;
            // Inactive bars skip easing and jump straight to the target, so the check below
            // unhooks them.
            if (!active) _value = _target;
            // An active bar stays hooked even at its target so the highlight keeps moving.
            UpdateHook(active || Math.Abs(_target - _value) > 0.2);
            InvalidateVisual();
        }

        private void UpdateHook(bool shouldHook)
        {
            if (shouldHook && !_hooked)
            {
                _hooked = true;
                // A zero timestamp makes the next frame a baseline only, so the first dt cannot
                // span the time spent unhooked.
                _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnRendering;
            }
            else if (!shouldHook && _hooked)
            {
                _hooked = false;
                CompositionTarget.Rendering -= OnRendering;
            }
        }

        private void OnRendering(object sender, EventArgs e)
        {
            var frameTime = ((RenderingEventArgs)e).RenderingTime;
            // Repeated callbacks with the same RenderingTime are ignored, so dt is never zero.
            if (_lastFrame == TimeSpan.Zero || frameTime == _lastFrame)
            {
                _lastFrame = frameTime;
                _fpsWindowStart = frameTime;
                _frameCount = 0;
                return;
            }
            // Capping dt at 0.1 s keeps a stalled frame from jumping the bar.
            double dt = Math.Min((frameTime - _lastFrame).TotalSeconds, 0.1);
            _lastFrame = frameTime;

            _frameCount++;
            double window = (frameTime - _fpsWindowStart).TotalSeconds;
            if (window >= 0.5)
            {
                CurrentUiFps = Math.Clamp(_frameCount / window, 1, 240);
                _frameCount = 0;
                _fpsWindowStart = frameTime;
            }

            // Frame-rate independent easing with a 0.18 s time constant: at dt = 1/60 the factor
            // is about 0.088, so going from 0 toward 100 reaches about 8.8 on the first frame.
            _value += (_target - _value) * (1.0 - Math.Exp(-dt / 0.18));
            if (_active)
            {
                // The highlight position wraps 0..1 at 0.65 per second, one pass about every 1.54
                // s.
                _shimmerPos = (_shimmerPos + dt * 0.65) % 1.0;
            }
            else if (Math.Abs(_target - _value) < 0.15)
            {
                // Snapping removes the tail of the exponential approach, which would otherwise
                // never reach the target exactly.
                _value = _target;
                UpdateHook(false);
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 2 || h <= 2) return;
            // Half the height as corner radius gives fully rounded ends.
            double radius = h / 2;
            dc.DrawRoundedRectangle(TrackBrush, null, new Rect(0, 0, w, h), radius, radius);
            double fill = w * Math.Clamp(_value / 100.0, 0, 1);
            if (fill <= 2) return;
            var fillRect = new Rect(0, 0, fill, h);
            dc.DrawRoundedRectangle(FillBrush, null, fillRect, radius, radius);
            if (_active && fill > 24)
            {
                // The highlight is at most 90 wide. barX runs from -barW to fill, so it enters
                // fully off the left edge and leaves fully past the right. For fill 100, barW is
                // 45, and at position 0.5 barX is 27.5.
                double barW = Math.Min(90, fill * 0.45);
                double barX = _shimmerPos * (fill + barW) - barW;
                // Clipping to the rounded fill keeps the highlight off the track; the Pop below
                // must pair with this push.
                dc.PushClip(new RectangleGeometry(fillRect, radius, radius));
                var sheen = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(102, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
                };
                var sbrush = new LinearGradientBrush(sheen, new Point(0, 0), new Point(1, 0));
                sbrush.Freeze();
                dc.DrawRectangle(sbrush, null, new Rect(barX, 0, barW, h));
                dc.Pop();
            }
        }

        private static T Freeze<T>(T f) where T : Freezable
        {
            if (f.CanFreeze) f.Freeze();
            return f;
        }
    }
}
