/*
 * Base of the coloured bands along a gauge's scale: the colour stops they are painted with, and
 * their scale (radial or linear). Changes to either call UpdateVisual.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Holds the colour stops and the redraw hooks shared by radial and linear ranges; only the
    /// subclasses know their scale type.
    /// </summary>
    public abstract class Range : Control, IColorStopComponent
    {
        public static readonly DependencyProperty ColorStopsProperty = DependencyProperty.Register(
            "ColorStops", typeof(ColorStopCollection), typeof(Range), new PropertyMetadata(null, OnVisualPropertyChanged));

        public ColorStopCollection ColorStops
        {
            get { return (ColorStopCollection)GetValue(ColorStopsProperty); }
            set { SetValue(ColorStopsProperty, value); }
        }

        /// <summary>
        /// Change callback for properties that affect drawing. It casts the sender to Range, so it
        /// may only be registered on properties owned by Range or its subclasses.
        /// </summary>
        protected static void OnVisualPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Range)o).UpdateVisual();
        }

        /// <summary>
        /// Both subclasses add and remove this same handler, which lets the unsubscribe in
        /// OnScaleChanged find and remove it.
        /// </summary>
        protected void Scale_ScaleChanged(object sender, EventArgs e)
        {
            UpdateVisual();
        }

        /// <summary>
        /// Does nothing here; subclasses override it to redraw.
        /// </summary>
        protected virtual void UpdateVisual()
        {
        }
    }

    public class RadialRange : Range
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(RadialScale), typeof(RadialRange), new PropertyMetadata(null, OnScaleChanged));

        public RadialScale Scale
        {
            get { return (RadialScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Swaps the ScaleChanged subscription from the old radial scale to the new one.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var self = (RadialRange)o;
            // Without this removal, a replaced scale would keep calling UpdateVisual on this
            // range.
            if (e.OldValue != null)
            {
                ((RadialScale)e.OldValue).ScaleChanged -= self.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((RadialScale)e.NewValue).ScaleChanged += self.Scale_ScaleChanged;
            }
            // Redraws after every swap, including when Scale is set to null.
            self.UpdateVisual();
        }
    }

    public class LinearRange : Range
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(LinearScale), typeof(LinearRange), new PropertyMetadata(null, OnScaleChanged));

        public LinearScale Scale
        {
            get { return (LinearScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Does the same subscription swap as RadialRange, for a LinearScale.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var self = (LinearRange)o;
            if (e.OldValue != null)
            {
                ((LinearScale)e.OldValue).ScaleChanged -= self.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((LinearScale)e.NewValue).ScaleChanged += self.Scale_ScaleChanged;
            }
            // Redraws even when the new scale is null.
            self.UpdateVisual();
        }
    }

}
