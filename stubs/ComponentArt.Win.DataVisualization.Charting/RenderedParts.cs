/*
 * Stands in for the parts of ComponentArt's charts that the HTML5 renderers read after layout: the
 * XY chart's main area and popups, the members of its main area (series and trackers), the points
 * of a series with their screen positions, colours and rendered elements, area and bar series, and
 * the tree map's node tree. Like the charts themselves they are a renderer's: the stand-in lays
 * nothing out, so a series has the points it is given, each at the origin with no rendered
 * element, and the tree map's root node has no children.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Charting
{
    public interface IXYMainChartAreaMember
    {
    }

    /// <summary>
    /// What the main area of an XY chart holds: series and trackers.
    /// </summary>
    public abstract class MainChartAreaMember : FrameworkElement, IXYMainChartAreaMember
    {
    }

    public class SeriesTracker : MainChartAreaMember
    {
    }

    public class SeriesAnnotationTracker : MainChartAreaMember
    {
    }

    public class AreaSeries : Series
    {
    }

    public partial class XYChart
    {
        public object XCoordinatePopup { get; set; }
        public object DataPointPopup { get; set; }

        /// <summary>
        /// The main plot area within the chart: the whole chart, as the stand-in has no axes to
        /// leave room for.
        /// </summary>
        public Rect GetMainAreaScreenRect()
        {
            return new Rect(0, 0, ActualWidth, ActualHeight);
        }
    }

    public partial class Series
    {
        private readonly List<DataPoint> dataPoints = new List<DataPoint>();

        public IList<DataPoint> DataPoints
        {
            get { return dataPoints; }
        }

        public int DataPointCount
        {
            get { return dataPoints.Count; }
        }
    }

    public partial class DataPoint
    {
        public Color ActualColor { get; set; }
        public double Opacity { get; set; } = 1.0;

        /// <summary>
        /// Where the point is drawn within the main area: the origin, as nothing is laid out.
        /// </summary>
        public Point GetScreenPoint()
        {
            return new Point();
        }

        /// <summary>
        /// The element that draws the point: none, as nothing is drawn.
        /// </summary>
        public FrameworkElement GetRenderedElement()
        {
            return null;
        }
    }

    public partial class TreeMap
    {
        private readonly TreeMapNode rootNode = new TreeMapNode();

        public TreeMapNode GetRootNode()
        {
            return rootNode;
        }
    }

    public class TreeMapNode
    {
        private readonly TreeMapNodeCollection children = new TreeMapNodeCollection();
        private readonly List<string> popupStrings = new List<string>();

        public TreeMapNodeCollection Children
        {
            get { return children; }
        }

        public int Depth { get; set; }
        public double Value { get; set; }
        public string Group { get; set; }

        public Rect GetScreenRect()
        {
            return new Rect();
        }

        public IList<string> GetPopupStrings()
        {
            return popupStrings;
        }
    }

    public class TreeMapNodeCollection : Collection<TreeMapNode>
    {
    }
}
