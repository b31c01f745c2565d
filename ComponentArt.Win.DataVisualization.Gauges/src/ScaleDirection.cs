/*
 * Direction in which a scale runs: normal or reversed.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum ScaleDirection
    {
        Normal,
        Reversed
    }
}
