/*
 * Ways to place a scale: at absolute positions or relative to its bounds.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum ScaleMappingMode
    {
        Absolute,
        RelativeToBounds
    }
}
