/*
 * Lets a Slider turn a click on its track, but not on its thumb, into an eased animation of Value
 * toward the clicked point. Setting Enabled subscribes or unsubscribes a preview mouse handler.
 * That handler reads the target value from the template's PART_Track and clamps it to the slider's
 * range. AnimateTo then sets a duration that grows with the distance to travel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace AccessibleGameControls.Helpers
{
    /// <summary>
    /// Slider à transition douce : un clic sur la piste anime le thumb vers la
    /// valeur cliquée (au lieu de la sauter d'un coup) ; le glisser-déposer du
    /// thumb garde son retour immédiat. Activé par <see cref="EnabledProperty"/>.
    /// </summary>
    public static class SmoothSliderBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled", typeof(bool), typeof(SmoothSliderBehavior),
                new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Duration grows linearly between these bounds with the share of the range crossed. For
        /// example, on a 0..100 slider going from 20 to 70 covers 0.5 of it, giving 160 + 0.5 × 340
        /// = 330 ms.
        /// </summary>
        private const double MinDurationMs = 160d;   // tout petit clic
        private const double MaxDurationMs = 500d;   // clic à l'opposé de l'autre bout

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Slider slider) return;
            if ((bool)e.NewValue)
                slider.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            else
                slider.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Slider slider) return;
            if (IsOnThumb(e.OriginalSource)) return; // le glisser-déposer du thumb reste natif

            // If the template has no Track named PART_Track, the event is left unhandled and the
            // slider keeps its normal click behaviour.
            var track = (slider.Template?.FindName("PART_Track", slider)) as Track;
            if (track == null) return;

            double target;
            // If the track cannot map the point to a value, the click also falls back to the
            // native behaviour.
            try { target = track.ValueFromPoint(e.GetPosition(track)); }
            catch { return; }

            if (target < slider.Minimum) target = slider.Minimum;
            if (target > slider.Maximum) target = slider.Maximum;

            AnimateTo(slider, target);
            // Marking the preview event handled keeps the slider's own track handling from moving
            // the value while the animation runs.
            e.Handled = true;
        }

        private static bool IsOnThumb(object originalSource)
        {
            for (DependencyObject current = originalSource as DependencyObject; current != null;
                 current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (current is Thumb) return true;
            }
            return false;
        }

        private static void AnimateTo(Slider slider, double target)
        {
            double from = slider.Value;
            var range = slider.Maximum - slider.Minimum;
            // A zero or negative range counts as the full fraction, so the animation takes the
            // maximum 500 ms.
            var fraction = range > 0 ? Math.Abs(target - from) / range : 1d;
            var durationMs = MinDurationMs + fraction * (MaxDurationMs - MinDurationMs);

            var animation = new DoubleAnimation
            {
                From = from,
                To = target,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            animation.Completed += (s, e) =>
            {
                // FillBehavior.Stop drops the animated value at the end. Clearing the animation
                // and then setting the current value leaves Value at target instead of back at its
                // starting value.
                slider.BeginAnimation(RangeBase.ValueProperty, null); // libère l'animation
                slider.SetCurrentValue(RangeBase.ValueProperty, target); // fixe la valeur finale
            };

            slider.BeginAnimation(RangeBase.ValueProperty, animation);
        }
    }
}
