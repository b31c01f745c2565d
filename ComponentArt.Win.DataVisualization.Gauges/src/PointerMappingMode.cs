/*
 * Ways to place a pointer: at absolute positions or relative to the scale.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum PointerMappingMode
    {
        Absolute,
        RelativeToScale
    }
}
