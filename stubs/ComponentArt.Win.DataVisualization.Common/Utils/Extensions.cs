/*
 * Stands in for ComponentArt's small helpers: colour text, day and month boundaries of dates, and
 * the design-mode test of an element.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static class ColorExt
    {
        /// <summary>
        /// The colour as #AARRGGBB.
        /// </summary>
        public static string ToString(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }
    }

    public static class DateTimeExtensions
    {
        public static DateTime EndOfDay(DateTime date)
        {
            return date.Date.AddDays(1).AddTicks(-1);
        }

        public static DateTime StartOfPreviousDay(this DateTime date)
        {
            return date.Date.AddDays(-1);
        }

        public static DateTime StartOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
        }
    }

    public static class FrameworkElementExt
    {
        public static bool IsInDesignMode(DependencyObject element)
        {
            return DesignerProperties.GetIsInDesignMode(element);
        }
    }
}
