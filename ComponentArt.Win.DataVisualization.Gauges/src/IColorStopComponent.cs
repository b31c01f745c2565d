/*
 * Contract for any component that carries a settable collection of colour stops.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface IColorStopComponent
    {
        ColorStopCollection ColorStops { get; set; }
    }
}
