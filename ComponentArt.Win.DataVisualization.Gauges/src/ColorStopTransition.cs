/*
 * How colour passes between stops: blended as a gradient or in solid bands.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum ColorStopTransition
    {
        Gradient,
        Solid
    }
}
