/*
 * How a tick mark is stretched: not at all, uniformly, or only along its length.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum TickMarkStretch
    {
        None,
        Uniform,
        Lengthwise
    }
}
