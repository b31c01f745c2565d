/*
 * Ways to place an annotation: at absolute positions or relative to the scale.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum AnnotationMappingMode
    {
        Absolute,
        RelativeToScale
    }
}
