/*
 * How a pointer is stretched: not at all, uniformly, or only along its length.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum PointerStretch
    {
        None,
        Uniform,
        Lengthwise
    }
}
