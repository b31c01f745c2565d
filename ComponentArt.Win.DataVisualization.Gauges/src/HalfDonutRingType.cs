/*
 * Ring shapes for HalfDonut, which builds its resource key from the member name.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum HalfDonutRingType
    {
        HalfRing,
        FullRing
    }
}
