/*
 * Ways to place a range: at absolute positions or relative to the scale.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum RangeMappingMode
    {
        Absolute,
        RelativeToScale
    }
}
