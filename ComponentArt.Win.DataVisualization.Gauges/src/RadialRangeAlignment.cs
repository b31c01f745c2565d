/*
 * Placement of ranges on a radial scale: inside, outside, or centred on it.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum RadialRangeAlignment
    {
        Inside,
        Outside,
        Center
    }
}
