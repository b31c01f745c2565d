/*
 * Ways to place tick marks: at absolute positions or relative to the scale.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum TickMarkMappingMode
    {
        Absolute,
        RelativeToScale
    }
}
