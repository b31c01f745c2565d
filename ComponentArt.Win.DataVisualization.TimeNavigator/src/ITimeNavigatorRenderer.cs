/*
 * What a renderer reads from a laid-out time navigator: the rectangles of its parts, the visible
 * item and group ranges with their widths, and a snapshot of the drawn annotations.
 */
using System.Collections.Generic;
using System.Windows;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public interface ITimeNavigatorRenderer
    {
        void UpdateLayout();
        Rect GetBackgroundRect();
        Rect GetViewportRect();
        Rect GetRangeRect();
        Rect GetScrollBarRect();
        Rect GetItemsRect();
        Rect GetGroupsRect();
        IEnumerable<TimeRangeMetric> GetItemMetrics();
        IEnumerable<TimeRangeMetric> GetGroupMetrics();
        Dictionary<string, object> GetBackgroundObject();
    }
}
