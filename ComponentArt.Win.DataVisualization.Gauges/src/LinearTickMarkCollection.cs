/*
 * Typed collection of tick mark groups for a linear gauge.
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class LinearTickMarkCollection : FrameworkElementCollection<LinearTickMarkGroup>
    {
    }
}
