/*
 * What radial and linear scales share: the numeric range (Minimum, Maximum), the share of the
 * range a value stands at, clamping to the range, and the steps for tick marks and labels. The step
 * size is the smallest 1, 2 or 5 times a power of ten that keeps steps at least MinimumStepSpacing
 * pixels apart along the scale as drawn in a given part; it is 0 while the part has no size. Every
 * change of a scale property raises ScaleChanged, which the parts redraw on.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public abstract class ScaleBase : DependencyObject
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(ScaleBase), new PropertyMetadata(0.0, OnScalePropertyChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(ScaleBase), new PropertyMetadata(100.0, OnScalePropertyChanged));

        public static readonly DependencyProperty MinimumStepSpacingProperty = DependencyProperty.Register(
            "MinimumStepSpacing", typeof(double), typeof(ScaleBase), new PropertyMetadata(40.0, OnScalePropertyChanged));

        public event EventHandler ScaleChanged;

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double MinimumStepSpacing
        {
            get { return (double)GetValue(MinimumStepSpacingProperty); }
            set { SetValue(MinimumStepSpacingProperty, value); }
        }

        protected static void OnScalePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ScaleBase)o).OnScaleChanged();
        }

        protected void OnScaleChanged()
        {
            var handler = ScaleChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Length in pixels of the whole scale as drawn in the element.
        /// </summary>
        protected abstract double GetActualLength(FrameworkElement element);

        public double GetValueRatio(double value)
        {
            double range = Maximum - Minimum;
            return range == 0 ? 0 : (value - Minimum) / range;
        }

        public double GetBoundedValue(double value)
        {
            double min = Math.Min(Minimum, Maximum);
            double max = Math.Max(Minimum, Maximum);
            return double.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
        }

        public double GetStepSize(FrameworkElement element)
        {
            return GetStepSize(element, Minimum, Maximum, 1.0);
        }

        /// <summary>
        /// The step for [minimum, maximum] as drawn in the element, with the minimum spacing
        /// multiplied by spacingFactor; 0 when the element has no size or the range is empty.
        /// </summary>
        public double GetStepSize(FrameworkElement element, double minimum, double maximum, double spacingFactor)
        {
            double range = Math.Abs(maximum - minimum);
            double length = element == null ? 0 : GetActualLength(element);
            double spacing = MinimumStepSpacing * spacingFactor;
            if (range == 0 || double.IsNaN(range) || length <= 0 || spacing <= 0)
            {
                return 0;
            }
            double maxSteps = Math.Max(1, Math.Floor(length / spacing));
            double rough = range / maxSteps;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            foreach (double m in new[] { 1.0, 2.0, 5.0, 10.0 })
            {
                if (m * magnitude >= rough)
                {
                    return m * magnitude;
                }
            }
            return 10 * magnitude;
        }

        /// <summary>
        /// The multiples of stepSize from the minimum to the maximum, both included when they fall
        /// on a step.
        /// </summary>
        public IEnumerable<double> GetSteps(FrameworkElement element, double stepSize)
        {
            var steps = new List<double>();
            double min = Math.Min(Minimum, Maximum);
            double max = Math.Max(Minimum, Maximum);
            if (stepSize <= 0 || double.IsNaN(stepSize) || double.IsNaN(min) || double.IsNaN(max))
            {
                return steps;
            }
            double epsilon = stepSize * 1e-9;
            for (double n = Math.Ceiling((min - epsilon) / stepSize); n * stepSize <= max + epsilon; n++)
            {
                steps.Add(n * stepSize);
            }
            return steps;
        }
    }
}
