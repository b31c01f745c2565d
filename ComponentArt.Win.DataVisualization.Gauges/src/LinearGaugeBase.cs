/*
 * Base for linear gauges, the counterpart of RadialGaugeBase: the gauge's Scale gets the gauge's
 * Minimum and Maximum once when it is assigned, and after the template is applied it follows the
 * gauge's ActualMinimum and ActualMaximum through one-way bindings.
 */
using System.Windows;
using System.Windows.Data;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public abstract class LinearGaugeBase : Gauge
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale",
            typeof(LinearScale),
            typeof(LinearGaugeBase),
            new PropertyMetadata(null, OnScaleChanged));

        public LinearScale Scale
        {
            get { return (LinearScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGaugeBase gauge = (LinearGaugeBase)o;
            LinearScale scale = (LinearScale)e.NewValue;
            if (scale != null)
            {
                scale.Minimum = gauge.Minimum;
                scale.Maximum = gauge.Maximum;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            LinearScale scale = Scale;
            if (scale != null)
            {
                scale.CreateBinding(LinearScale.MinimumProperty, this, "ActualMinimum", BindingMode.OneWay);
                scale.CreateBinding(LinearScale.MaximumProperty, this, "ActualMaximum", BindingMode.OneWay);
            }
        }
    }
}
