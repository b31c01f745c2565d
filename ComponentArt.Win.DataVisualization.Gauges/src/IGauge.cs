/*
 * Contract for a gauge that exposes a value and two animation switches.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface IGauge
    {
        double Value { get; set; }
        bool EnableAnimation { get; set; }
        bool EnableAnimationOnLoad { get; set; }
    }
}
