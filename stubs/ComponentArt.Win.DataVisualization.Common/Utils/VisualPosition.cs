/*
 * Stands in for ComponentArt's visual tree helpers: the position of an element relative to another
 * visual of the same tree.
 */
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static partial class Visual
    {
        /// <summary>
        /// Where the element's top left corner lies in the other visual's coordinates.
        /// </summary>
        public static Point PositionRelativeTo(System.Windows.Media.Visual element, System.Windows.Media.Visual relativeTo)
        {
            return element.TransformToVisual(relativeTo).Transform(new Point(0, 0));
        }
    }
}
