/*
 * Typed collection of range elements shown on a linear gauge.
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class LinearRangeCollection : FrameworkElementCollection<LinearRange>
    {
    }
}
