/*
 * Placement of tick marks across a linear scale: top or left, bottom or right, or centred.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum LinearTickMarkAlignment
    {
        TopOrLeft,
        BottomOrRight,
        Center
    }
}
