/*
 * Base for radial gauges that keeps the gauge's Scale on the same numeric range as the gauge. When
 * a scale is assigned, it receives the gauge's current Minimum and Maximum once. When the template
 * is applied, those are replaced by one-way bindings to the gauge's ActualMinimum and
 * ActualMaximum, so the scale then follows the gauge's range. Derived gauges share this Scale with
 * their parts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Represents the base class of radial gauges.
    /// </summary>
    public abstract class RadialGaugeBase : Gauge, IColorStopComponent
    {
        /// <summary>
        /// Identifies the <seealso cref="RadialGaugeBase.Scale"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale",
            typeof(RadialScale),
            typeof(RadialGaugeBase),
            new PropertyMetadata(null, OnScaleChanged));

        /// <summary>
        /// Initializes a new instance of the RadialGaugeBase class.
        /// </summary>
        public RadialGaugeBase()
        {
        }

        /// <summary>
        /// Gets or sets the scale used by the gauge.
        /// </summary>
        public RadialScale Scale
        {
            get
            {
                return (RadialScale)GetValue(ScaleProperty);
            }
            
            set
            {
                SetValue(ScaleProperty, value);
            }
        }

        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGaugeBase gauge = (RadialGaugeBase)o;
            gauge.OnScaleChanged((RadialScale)e.OldValue, (RadialScale)e.NewValue);
        }

        /// <summary>
        /// This copy is a one-time snapshot. Until OnApplyTemplate adds the bindings, later changes
        /// to Minimum or Maximum do not reach the scale. A null scale is accepted and left alone.
        /// </summary>
        private void OnScaleChanged(RadialScale oldValue, RadialScale newValue)
        {
            // effectively bind the radial scale's minimum and maximum to the gauge's
            if (newValue != null)
            {
                newValue.Minimum = Minimum;
                newValue.Maximum = Maximum;
            }
        }

        /// <summary>
        /// Called after the control template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            RadialScale scale = Scale;
            // Runs after base.OnApplyTemplate, and uses the actual range rather than the declared
            // one. The scale set at that moment is the one that gets bound; a scale assigned later
            // only gets the one-time copy from OnScaleChanged.
            if (scale != null)
            {
                // bind to actuals
                scale.CreateBinding(RadialScale.MinimumProperty, this, "ActualMinimum", BindingMode.OneWay);
                scale.CreateBinding(RadialScale.MaximumProperty, this, "ActualMaximum", BindingMode.OneWay);
            }
        }
    }
}
