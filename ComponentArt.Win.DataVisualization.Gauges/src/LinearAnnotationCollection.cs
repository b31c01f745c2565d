/*
 * Typed collection of annotation groups for a linear gauge.
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class LinearAnnotationCollection : FrameworkElementCollection<LinearAnnotationGroup>
    {
    }
}
