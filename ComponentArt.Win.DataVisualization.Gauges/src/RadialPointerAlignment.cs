/*
 * Placement of pointers on a radial scale: inside, outside, or centred on it.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum RadialPointerAlignment
    {
        Inside,
        Outside,
        Center
    }
}
