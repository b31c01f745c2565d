/*
 * Which click on a group zooms the navigator into it.
 */
namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public enum ZoomOnMouseEvent
    {
        SingleClick,
        DoubleClick
    }
}
