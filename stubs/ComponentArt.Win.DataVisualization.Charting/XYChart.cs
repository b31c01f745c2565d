/*
 * Stands in for ComponentArt's XY chart control (a renderer): a chart with its data series and
 * nothing drawn.
 */
namespace ComponentArt.Win.DataVisualization.Charting
{
    public class XYChart : ChartBase
    {
    }
}
