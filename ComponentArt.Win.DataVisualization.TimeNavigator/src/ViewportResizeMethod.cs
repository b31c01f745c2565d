/*
 * How the scroll bar's thumb size follows the viewport: in proportion (Linear), or as the square
 * root of that share, which gives fine zoom levels more thumb travel.
 */
namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public enum ViewportResizeMethod
    {
        Linear,
        SquareRoot
    }
}
