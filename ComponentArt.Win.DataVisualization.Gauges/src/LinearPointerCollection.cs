/*
 * Typed collection of pointers drawn on a linear gauge.
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class LinearPointerCollection : FrameworkElementCollection<LinearPointer>
    {
    }
}
