/*
 * Stands in for ComponentArt's chart controls (renderers): XY, pie, funnel and tree map charts, the
 * deltas strip, axes, legends' items and the micro chart canvas. They carry the members the
 * project calls and draw nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;

namespace ComponentArt.Win.DataVisualization.Charting
{
    public class Axis : DependencyObject
    {
        public bool Reversed { get; set; }
        public bool UseReferenceValue { get; set; }
    }

    public class ChartAppearance
    {
        public Brush AxisAnnotationFontBrush { get; set; }
        public Brush TreeNodeHeaderBrush { get; set; }
    }

    public partial class XYChart : ChartBase
    {
        private readonly ObservableCollection<UIElement> mainArea = new ObservableCollection<UIElement>();
        private readonly ObservableCollection<Axis> axes = new ObservableCollection<Axis>();
        private readonly ObservableCollection<UIElement> xAxisArea = new ObservableCollection<UIElement>();
        private readonly Axis xAxis = new Axis();
        private readonly ChartAppearance appearance = new ChartAppearance { AxisAnnotationFontBrush = Brushes.Black };

        public object XYChartBackground { get; set; }

        public ObservableCollection<UIElement> XYChartMainArea
        {
            get { return mainArea; }
        }

        public ObservableCollection<Axis> Axes
        {
            get { return axes; }
        }

        public Axis XAxis
        {
            get { return xAxis; }
        }

        public ObservableCollection<UIElement> XAxisArea
        {
            get { return xAxisArea; }
        }

        public Orientation Orientation { get; set; }

        public ChartAppearance Appearance
        {
            get { return appearance; }
        }

        public bool DefaultAxisAnnotationsVisible { get; set; }

        public Thickness CoordinatesPaddingPercentage { get; set; }
    }

    public enum PieChartKind
    {
        Pie,
        Donut
    }

    public class PieChart : ChartBase
    {
        private readonly ObservableCollection<UIElement> mainArea = new ObservableCollection<UIElement>();

        public event EventHandler CustomDrawing;

        public PieChartKind ChartKind { get; set; }

        public double RelativeInnerCircleRadius { get; set; }

        public ObservableCollection<UIElement> PieChartMainArea
        {
            get { return mainArea; }
        }

        /// <summary>
        /// One slice's row as the pie chart reads it.
        /// </summary>
        public class PieChartDataItem
        {
            public object X { get; set; }
            public double Value { get; set; }
        }
    }

    public class Funnel : ChartBase
    {
        public bool Is3D { get; set; }
        public bool HasReflection { get; set; }
        public string LabelPath { get; set; }
        public string ValuePath { get; set; }
    }

    public class TreeMapNodeLabel
    {
        public string FieldName { get; set; }
        public string Description { get; set; }
        public Brush Foreground { get; set; }
    }

    public class TreeMapNodeAnnotation : Collection<TreeMapNodeLabel>
    {
    }

    public class ValueToColorMapping
    {
        public double CenterValue { get; set; }
    }

    public class TreeMapLevel : DependencyObject
    {
        public string GroupPath { get; set; }
        public ValueToColorMapping ValueToBackgroundColorMapping { get; } = new ValueToColorMapping();
        public double HeaderHeight { get; set; }
        public bool Visible { get; set; }
        public double Gap { get; set; }
        public bool UseDefaultGradientColorMapping { get; set; }
        public TreeMapNodeAnnotation NodeAnnotation { get; } = new TreeMapNodeAnnotation();
    }

    public partial class TreeMap : Control
    {
        private readonly ObservableCollection<TreeMapLevel> levels = new ObservableCollection<TreeMapLevel>();

        public ObservableCollection<TreeMapLevel> Levels
        {
            get { return levels; }
        }

        public object DataSource { get; set; }
        public NumberFormat NumberFormat { get; set; }
        public string ValuePath { get; set; }
        public string NodeBackgroundValuePath { get; set; }
        public ValueOrientation ValueOrientation { get; set; }
        public ChartAppearance Appearance { get; } = new ChartAppearance();
        public bool EnablePopup { get; set; }
        public TreeMapNodeAnnotation PopupNodeAnnotation { get; } = new TreeMapNodeAnnotation();
    }

    public class XDeltasStrip : Control
    {
        public object DataSource { get; set; }
    }

    public class LegendItem : DependencyObject
    {
        public object Data { get; set; }
    }

    public class LegendItemCollection : ObservableCollection<LegendItem>
    {
    }

    /// <summary>
    /// What a legend item of a chart series shows.
    /// </summary>
    public class DefaultLegendItemDataContext
    {
        public DataPoint DataPoint { get; set; }
        public string CustomDescription { get; set; }
        public string Label { get; set; }
        public Brush Brush { get; set; }
    }

    /// <summary>
    /// The canvas of micro charts, whose children are placed over an X range.
    /// </summary>
    public class ChartCanvas : Canvas
    {
        public static readonly DependencyProperty XRangeStartProperty = DependencyProperty.RegisterAttached(
            "XRangeStart", typeof(object), typeof(ChartCanvas), new PropertyMetadata(null));

        public static readonly DependencyProperty XRangeEndProperty = DependencyProperty.RegisterAttached(
            "XRangeEnd", typeof(object), typeof(ChartCanvas), new PropertyMetadata(null));
    }

    /// <summary>
    /// A small chart of grouped series, as the time navigator shows behind its items.
    /// </summary>
    public class MicroGroupSeries : ChartBase
    {
        public ChartPalette ChartPalette { get; } = new ChartPalette();
        public ChartPaletteAppearance Appearance { get; set; }
    }

    public class ChartPaletteAppearance
    {
        public Color DefaultMarkerFillColor { get; set; }
    }

    public class ChartPalette
    {
        public ChartPaletteAppearance Appearance { get; } = new ChartPaletteAppearance();
    }

    public enum CompositionKind
    {
        Simple,
        SideBySide,
        Stacked,
        Stacked100,
        Lift,
        SeriesToSeries
    }

    public enum FormatType
    {
        Normal,
        Custom
    }

    /// <summary>
    /// Orders a chart's rows by their X coordinate or, for numeric sorting, by the values a
    /// sort table gives each coordinate.
    /// </summary>
    public class SeriesSorter
    {
        public enum SortingKind
        {
            None,
            NumericDescending
        }

        private readonly Dictionary<object, int> numericOrder = new Dictionary<object, int>();

        public SortingKind Kind { get; set; }

        /// <summary>
        /// The field holding each row's X coordinate.
        /// </summary>
        public string FieldName { get; set; }

        public bool IsNumeric
        {
            get { return Kind == SortingKind.NumericDescending; }
        }

        /// <summary>
        /// Ranks the coordinates of a sort table by the sum of the given fields, largest first.
        /// The coordinate is read from FieldName, or from the table's first non-numeric column.
        /// </summary>
        public void ComputeNumericOrder(GenericTable sortSource, params string[] fieldNames)
        {
            if (sortSource != null && (string.IsNullOrEmpty(FieldName) || sortSource.GetColumnByName(FieldName) == null))
            {
                var coordinate = sortSource.Columns.FirstOrDefault(c => !sortSource.NumericColumns.Contains(c));
                if (coordinate != null)
                    FieldName = coordinate.Name;
            }
            ComputeNumericOrder((IEnumerable)sortSource, fieldNames);
        }

        /// <summary>
        /// Ranks the coordinates (read from FieldName) of any rows by the sum of the given fields.
        /// </summary>
        public void ComputeNumericOrder(IEnumerable sortSource, params string[] fieldNames)
        {
            numericOrder.Clear();
            if (sortSource == null || string.IsNullOrEmpty(FieldName))
                return;
            var coordinate = new GenericPropertyInfo(FieldName);
            var values = fieldNames.Select(f => new GenericPropertyInfo(f)).ToList();
            var totals = new List<KeyValuePair<object, double>>();
            foreach (var row in sortSource)
            {
                double total = values.Where(v => v.CanGetValue(row)).Sum(v => Convert.ToDouble(v.GetValue(row) ?? 0.0));
                totals.Add(new KeyValuePair<object, double>(coordinate.GetValue(row), total));
            }
            int rank = 0;
            foreach (var pair in totals.OrderByDescending(p => p.Value))
            {
                if (pair.Key != null && !numericOrder.ContainsKey(pair.Key))
                    numericOrder[pair.Key] = rank++;
            }
        }

        /// <summary>
        /// The rows in the order of their coordinates' ranks (unranked rows last, in their own
        /// order); unsorted when no numeric sorting is chosen.
        /// </summary>
        public IEnumerable Sort(IEnumerable rows)
        {
            if (rows == null || !IsNumeric || string.IsNullOrEmpty(FieldName))
                return rows;
            var property = new GenericPropertyInfo(FieldName);
            return rows.Cast<object>()
                .Select((row, index) => new { row, index })
                .OrderBy(r =>
                {
                    var key = property.GetValue(r.row);
                    int rank;
                    return key != null && numericOrder.TryGetValue(key, out rank) ? rank : int.MaxValue;
                })
                .ThenBy(r => r.index)
                .Select(r => r.row)
                .ToList();
        }
    }
}
