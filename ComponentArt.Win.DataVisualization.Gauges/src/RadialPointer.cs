/*
 * Base of the pointers on a radial scale; the pointer redraws when the scale or any of its
 * properties change.
 */
using System;
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public abstract class RadialPointer : Pointer
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(RadialScale), typeof(RadialPointer), new PropertyMetadata(null, OnScaleChanged));

        public RadialScale Scale
        {
            get { return (RadialScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Moves the ScaleChanged subscription from the old scale to the new one, so the pointer
        /// only hears from its current scale and a replaced scale no longer calls UpdateVisual on
        /// it.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var pointer = (RadialPointer)o;
            if (e.OldValue != null)
            {
                ((RadialScale)e.OldValue).ScaleChanged -= pointer.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((RadialScale)e.NewValue).ScaleChanged += pointer.Scale_ScaleChanged;
            }
            // Redraws after every swap, including when Scale is cleared to null.
            pointer.UpdateVisual();
        }

        private void Scale_ScaleChanged(object sender, EventArgs e)
        {
            UpdateVisual();
        }

        /// <summary>
        /// Without a scale the ratio is 0, which puts any value at the scale's start.
        /// </summary>
        protected override double GetValueRatio(double value)
        {
            RadialScale scale = Scale;
            return scale == null ? 0 : scale.GetValueRatio(value);
        }
    }
}
