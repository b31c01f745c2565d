/*
 * How annotations are turned: horizontal, normal to the scale, or tangent to it.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum AnnotationOrientation
    {
        Horizontal,
        NormalToScale,
        TangentToScale
    }
}
