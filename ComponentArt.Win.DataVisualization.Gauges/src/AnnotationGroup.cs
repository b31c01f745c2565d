/*
 * Base of the groups of labels along a gauge's scale: the colour stops they are painted with, and
 * their scale (radial or linear). Changes to either call UpdateVisual.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Both ways this group is told to redraw, a new ColorStops collection and a change reported by
    /// its scale, end in UpdateVisual. Here UpdateVisual does nothing, so the redraw happens in a
    /// type that overrides it.
    /// </summary>
    public abstract class AnnotationGroup : Control, IColorStopComponent
    {
        /// <summary>
        /// Defaults to null. The callback runs when the property gets a different collection, not
        /// when stops are added to or removed from the collection it already holds.
        /// </summary>
        public static readonly DependencyProperty ColorStopsProperty = DependencyProperty.Register(
            "ColorStops", typeof(ColorStopCollection), typeof(AnnotationGroup), new PropertyMetadata(null, OnVisualPropertyChanged));

        public ColorStopCollection ColorStops
        {
            get { return (ColorStopCollection)GetValue(ColorStopsProperty); }
            set { SetValue(ColorStopsProperty, value); }
        }

        /// <summary>
        /// The cast holds because the property is registered on AnnotationGroup. The method is
        /// protected and static so derived types can register it as their own callback.
        /// </summary>
        protected static void OnVisualPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((AnnotationGroup)o).UpdateVisual();
        }

        /// <summary>
        /// Derived types subscribe this handler to their scale's ScaleChanged event. Because they
        /// always use this same method on the same instance, the -= in their OnScaleChanged removes
        /// exactly what the += added.
        /// </summary>
        protected void Scale_ScaleChanged(object sender, EventArgs e)
        {
            UpdateVisual();
        }

        protected virtual void UpdateVisual()
        {
        }
    }

    public class RadialAnnotationGroup : AnnotationGroup
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(RadialScale), typeof(RadialAnnotationGroup), new PropertyMetadata(null, OnScaleChanged));

        public RadialScale Scale
        {
            get { return (RadialScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// The handler is removed from the old scale before it is added to the new one, so a
        /// replaced scale no longer redraws this group. UpdateVisual runs on every change,
        /// including when the scale is set to null.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var self = (RadialAnnotationGroup)o;
            if (e.OldValue != null)
            {
                ((RadialScale)e.OldValue).ScaleChanged -= self.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((RadialScale)e.NewValue).ScaleChanged += self.Scale_ScaleChanged;
            }
            self.UpdateVisual();
        }
    }

    public class LinearAnnotationGroup : AnnotationGroup
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(LinearScale), typeof(LinearAnnotationGroup), new PropertyMetadata(null, OnScaleChanged));

        public LinearScale Scale
        {
            get { return (LinearScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// The same steps as the radial group's handler, for a LinearScale.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var self = (LinearAnnotationGroup)o;
            if (e.OldValue != null)
            {
                ((LinearScale)e.OldValue).ScaleChanged -= self.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((LinearScale)e.NewValue).ScaleChanged += self.Scale_ScaleChanged;
            }
            self.UpdateVisual();
        }
    }

}
