/*
 * Contract for a gauge pointer: a settable value with a read-only ActualValue, a mapping mode, an
 * offset, colour stops and two animation switches.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface IPointer
    {
        PointerMappingMode MappingMode { get; set; }
        double Value { get; set; }
        double ActualValue { get; }
        double Offset { get; set; }
        ColorStopCollection ColorStops { get; set; }
        bool EnableAnimation { get; set; }
        bool EnableAnimationOnLoad { get; set; }
    }
}
