/*
 * Ways to place colour stops: at absolute values or at relative positions.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum ColorStopMappingMode
    {
        Absolute,
        Relative
    }
}
