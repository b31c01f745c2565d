/*
 * Finds a chart's horizontal and vertical legends by the logical names ThisLegendH and ThisLegendV
 * inside a FormFactor. It then applies an item template to them or decides which one to show.
 * HandleLegend also colors both legends from the hosting DashboardPanel's theme, picks the
 * vertical legend for wide sizes, and arranges the chosen legend's items for the given size.
 * ChartSeriesConstant holds fixed fractional start and end positions for thick and thin bars.
 */
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Gallery
{
    public static class ChartHelper
    {
        // Range stops are written in the invariant culture; a value saved by an older build in
        // the machine's own culture is read with that culture instead.
        internal static bool TryParseRangeStop(string text, out double value)
        {
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, out value);
        }

        /// <summary>
        /// Does nothing without a form factor or when the legend is off. The template is assigned
        /// only where it differs, so repeated calls leave a legend that already has it untouched.
        /// </summary>
        public static void SetLegendItemsTemplate(bool showLegend, FormFactor formFactor, DataTemplate template)
        {
            if (formFactor == null || !showLegend)
                return;
            Legend horizontalLegend = LogicalTreeHelper.FindLogicalNode(formFactor, "ThisLegendH") as Legend;
            Legend verticalLegend = LogicalTreeHelper.FindLogicalNode(formFactor, "ThisLegendV") as Legend;
            if (horizontalLegend != null && horizontalLegend.ItemDescriptionTemplate != template)
                horizontalLegend.ItemDescriptionTemplate = template;
            if (verticalLegend != null && verticalLegend.ItemDescriptionTemplate != template)
                verticalLegend.ItemDescriptionTemplate = template;
        }  

        public static Legend HandleLegend(bool showLegend, FormFactor formFactor, Size size)
        {
            if (formFactor == null)
                return null;
            Legend horizontalLegend = LogicalTreeHelper.FindLogicalNode(formFactor, "ThisLegendH") as Legend;
            Legend verticalLegend = LogicalTreeHelper.FindLogicalNode(formFactor, "ThisLegendV") as Legend;
            DashboardPanel parent = formFactor.ParentOfType<DashboardPanel>();
            if (parent != null)
            {
                // Black by default, switched to white for the Dark theme variant. The color is
                // applied only when both legends are found.
                SolidColorBrush foreground = new SolidColorBrush(Colors.Black);
                if (parent.ThemeVariant == ThemeVariant.Dark)
                {
                    foreground = new SolidColorBrush(Colors.White);
                }

                if (horizontalLegend != null && verticalLegend != null)
                {
                    verticalLegend.Foreground = horizontalLegend.Foreground = foreground;
                }
            }

            if (horizontalLegend == null || verticalLegend == null)
                return null;
            if (!showLegend)
            {
                horizontalLegend.Visibility = Visibility.Collapsed;
                verticalLegend.Visibility = Visibility.Collapsed;
                return null;
            }
            double width = size.Width;
            double height = size.Height;

            // Vertical is chosen only for a positive height and a width/height ratio above
            // Utils.legendPositionTreshold. For example, 900x300 gives a ratio of 3, which picks
            // vertical if the threshold is below 3. A zero height always gets the horizontal
            // legend.
            bool showVertical = height > 0 && ((width/height) > Utils.legendPositionTreshold);
            if (showVertical)
            {
                horizontalLegend.Visibility = Visibility.Collapsed;
                verticalLegend.Visibility = Visibility.Visible;
                verticalLegend.ContainerSize = size;
                verticalLegend.ArrangeItems();
                return verticalLegend;
            }

            horizontalLegend.Visibility = Visibility.Visible;
            verticalLegend.Visibility = Visibility.Collapsed;
            horizontalLegend.ContainerSize = size;
            horizontalLegend.ArrangeItems();
            return horizontalLegend;
        }        
    }

    /// <summary>
    /// Fractions of a slot: the thick bar runs from 0.02 to 0.83 and the thin bar from 0.81 to
    /// 0.98, so the two overlap between 0.81 and 0.83.
    /// </summary>
    public class ChartSeriesConstant
    {
        public static double ThickBarStart = 0.02;
        public static double ThickBarEnd = 0.83;
        public static double ThinBarStart = 0.81;
        public static double ThinBarEnd = 0.98;

    }
}
