/*
 * Shapes a radial gauge can take: a full circle, a half circle facing one of four directions, or a
 * quarter circle facing one of eight directions.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum RadialGaugeType
    {
        Circular,
        SemiCircleNorth,
        SemiCircleEast,
        SemiCircleSouth,
        SemiCircleWest,
        QuarterCircleNorth,
        QuarterCircleNorthEast,
        QuarterCircleEast,
        QuarterCircleSouthEast,
        QuarterCircleSouth,
        QuarterCircleSouthWest,
        QuarterCircleWest,
        QuarterCircleNorthWest
    }
}
