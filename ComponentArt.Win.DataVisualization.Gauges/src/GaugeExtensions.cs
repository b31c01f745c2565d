/*
 * Helpers the gauge parts share: whether a dependency property has a value of its own or a
 * binding, a one-line one-way binding to another object's property, and angle conversions
 * (ToRadians folds the angle into one turn unless told to keep it whole).
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    internal static class GaugeExtensions
    {
        public static bool IsPropertySetOrHasBinding(this DependencyObject o, DependencyProperty property)
        {
            return o.ReadLocalValue(property) != DependencyProperty.UnsetValue
                || BindingOperations.IsDataBound(o, property);
        }

        public static BindingExpressionBase CreateBinding(this DependencyObject o, DependencyProperty property, object source, string path, BindingMode mode)
        {
            var binding = new Binding(path) { Source = source, Mode = mode };
            return BindingOperations.SetBinding(o, property, binding);
        }

        public static double ToRadians(this double degrees)
        {
            return ToRadians(degrees, false);
        }

        public static double ToRadians(this double degrees, bool keepWholeAngle)
        {
            double radians = degrees * Math.PI / 180;
            if (!keepWholeAngle)
            {
                radians %= 2 * Math.PI;
                if (radians < 0)
                {
                    radians += 2 * Math.PI;
                }
            }
            return radians;
        }

        public static double ToDegrees(this double radians)
        {
            return radians * 180 / Math.PI;
        }
    }
}
