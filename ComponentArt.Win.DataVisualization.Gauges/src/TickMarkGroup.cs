/*
 * Base of the groups of tick marks on a gauge's scale: the data templates of the major and minor
 * marks, their sizes, offset from the scale and the spacing that splits a mark where two solid colour
 * bands meet (pixels, or shares of the scale's radius when MappingMode is RelativeToScale), how
 * marks stretch to their size, and the colour stops. Every change calls UpdateVisual.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Each dependency property below shares OnVisualPropertyChanged, so any assignment that
    /// changes a value, on any property, runs UpdateVisual once; setting three properties in a row
    /// redraws three times.
    /// </summary>
    public abstract class TickMarkGroup : Control, IColorStopComponent
    {
        /// <summary>
        /// Defaults to null. Only replacing the collection reaches UpdateVisual; adding or removing
        /// stops inside the same collection does not change the property value, so no callback
        /// runs.
        /// </summary>
        public static readonly DependencyProperty ColorStopsProperty = DependencyProperty.Register(
            "ColorStops", typeof(ColorStopCollection), typeof(TickMarkGroup), new PropertyMetadata(null, OnVisualPropertyChanged));

        public static readonly DependencyProperty MappingModeProperty = DependencyProperty.Register(
            "MappingMode", typeof(TickMarkMappingMode), typeof(TickMarkGroup), new PropertyMetadata(TickMarkMappingMode.Absolute, OnVisualPropertyChanged));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset", typeof(double), typeof(TickMarkGroup), new PropertyMetadata(0.0, OnVisualPropertyChanged));

        /// <summary>
        /// Defaults of 10 and 5 make a major mark twice as long as a minor one until either is set.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(double), typeof(TickMarkGroup), new PropertyMetadata(10.0, OnVisualPropertyChanged));

        public static readonly DependencyProperty MinorSizeProperty = DependencyProperty.Register(
            "MinorSize", typeof(double), typeof(TickMarkGroup), new PropertyMetadata(5.0, OnVisualPropertyChanged));

        public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
            "Spacing", typeof(double), typeof(TickMarkGroup), new PropertyMetadata(0.0, OnVisualPropertyChanged));

        /// <summary>
        /// Defaults to None.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(
            "Stretch", typeof(TickMarkStretch), typeof(TickMarkGroup), new PropertyMetadata(TickMarkStretch.None, OnVisualPropertyChanged));

        public static readonly DependencyProperty EnableMinorTickMarksProperty = DependencyProperty.Register(
            "EnableMinorTickMarks", typeof(bool), typeof(TickMarkGroup), new PropertyMetadata(false, OnVisualPropertyChanged));

        public static readonly DependencyProperty MajorTickMarkTemplateProperty = DependencyProperty.Register(
            "MajorTickMarkTemplate", typeof(DataTemplate), typeof(TickMarkGroup), new PropertyMetadata(null, OnVisualPropertyChanged));

        public static readonly DependencyProperty MinorTickMarkTemplateProperty = DependencyProperty.Register(
            "MinorTickMarkTemplate", typeof(DataTemplate), typeof(TickMarkGroup), new PropertyMetadata(null, OnVisualPropertyChanged));

        public ColorStopCollection ColorStops
        {
            get { return (ColorStopCollection)GetValue(ColorStopsProperty); }
            set { SetValue(ColorStopsProperty, value); }
        }

        public TickMarkMappingMode MappingMode
        {
            get { return (TickMarkMappingMode)GetValue(MappingModeProperty); }
            set { SetValue(MappingModeProperty, value); }
        }

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public double MinorSize
        {
            get { return (double)GetValue(MinorSizeProperty); }
            set { SetValue(MinorSizeProperty, value); }
        }

        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }

        public TickMarkStretch Stretch
        {
            get { return (TickMarkStretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        public bool EnableMinorTickMarks
        {
            get { return (bool)GetValue(EnableMinorTickMarksProperty); }
            set { SetValue(EnableMinorTickMarksProperty, value); }
        }

        public DataTemplate MajorTickMarkTemplate
        {
            get { return (DataTemplate)GetValue(MajorTickMarkTemplateProperty); }
            set { SetValue(MajorTickMarkTemplateProperty, value); }
        }

        public DataTemplate MinorTickMarkTemplate
        {
            get { return (DataTemplate)GetValue(MinorTickMarkTemplateProperty); }
            set { SetValue(MinorTickMarkTemplateProperty, value); }
        }

        /// <summary>
        /// The cast cannot fail for these properties, because each is registered with TickMarkGroup
        /// as owner and so only exists on TickMarkGroup instances.
        /// </summary>
        protected static void OnVisualPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((TickMarkGroup)o).UpdateVisual();
        }

        /// <summary>
        /// Protected so that subclasses can add and remove this same method on a scale's
        /// ScaleChanged event. Removal works because delegates built from the same method on the
        /// same instance compare equal.
        /// </summary>
        protected void Scale_ScaleChanged(object sender, EventArgs e)
        {
            UpdateVisual();
        }

        /// <summary>
        /// Empty here, so the base class draws nothing; a subclass overrides it to rebuild its
        /// marks from the current property values.
        /// </summary>
        protected virtual void UpdateVisual()
        {
        }
    }

    /// <summary>
    /// Adds a LinearScale to the group; every ScaleChanged of the attached scale redraws the group.
    /// </summary>
    public class LinearTickMarkGroup : TickMarkGroup
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(LinearScale), typeof(LinearTickMarkGroup), new PropertyMetadata(null, OnScaleChanged));

        public LinearScale Scale
        {
            get { return (LinearScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Moves the ScaleChanged subscription from the old scale to the new one. Without the
        /// removal, the old scale would keep calling UpdateVisual and its event would keep this
        /// group reachable.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var self = (LinearTickMarkGroup)o;
            // Null is the default and the value after clearing, so each side is checked; going
            // from null to a scale only subscribes, and going to null only unsubscribes.
            if (e.OldValue != null)
            {
                ((LinearScale)e.OldValue).ScaleChanged -= self.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((LinearScale)e.NewValue).ScaleChanged += self.Scale_ScaleChanged;
            }
            // Runs for every change, including a change to null, so the drawing reflects the scale
            // that is now attached or its absence.
            self.UpdateVisual();
        }
    }

    /// <summary>
    /// What each tick mark's template binds to: the mark's value and its colours.
    /// </summary>
    public class TickMarkContext
    {
        /// <summary>
        /// The value at the mark's position on the scale, for the template to bind to, for example
        /// in a label.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Stroke and Fill are settable brushes; a template reading them sees null until they are
        /// assigned.
        /// </summary>
        public System.Windows.Media.Brush Stroke { get; set; }

        public System.Windows.Media.Brush Fill { get; set; }
    }

}
