/*
 * Stands in for ComponentArt's chart and series controls (a renderer): a chart holds its data
 * source, its data series, its selection and a canvas for custom drawing; a series holds its data
 * source, label, number format of its popups and point annotations; a composite series its
 * sub-series and how they are composed. Nothing is drawn.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;

namespace ComponentArt.Win.DataVisualization.Charting
{
    public abstract class ChartBase : Control
    {
        private readonly ObservableCollection<SeriesBase> dataSeries = new ObservableCollection<SeriesBase>();
        private readonly ObservableCollection<DataPoint> selectedDataPoints = new ObservableCollection<DataPoint>();
        private readonly ChartDrawingCanvas customDrawingCanvas = new ChartDrawingCanvas();

        public ObservableCollection<SeriesBase> DataSeries
        {
            get { return dataSeries; }
        }

        public object DataSource { get; set; }

        public string XPath { get; set; }

        public TimeContext TimeContext { get; set; }

        public ObservableCollection<DataPoint> SelectedDataPoints
        {
            get { return selectedDataPoints; }
        }

        public object SelectedXCoordinate { get; set; }

        public ChartDrawingCanvas CustomDrawingCanvas
        {
            get { return customDrawingCanvas; }
        }
    }

    public abstract class SeriesBase : MainChartAreaMember
    {
        public static readonly DependencyProperty PopupValueFormatProperty = DependencyProperty.Register(
            "PopupValueFormat", typeof(NumberFormat), typeof(SeriesBase), new PropertyMetadata(NumberFormat.Default));

        private readonly ObservableCollection<DataPointAnnotation> dataPointAnnotations = new ObservableCollection<DataPointAnnotation>();

        public NumberFormat PopupValueFormat
        {
            get { return (NumberFormat)GetValue(PopupValueFormatProperty); }
            set { SetValue(PopupValueFormatProperty, value); }
        }

        public object DataSource { get; set; }

        public string Label { get; set; }

        public string Id { get; set; }

        public string XPath { get; set; }

        public string YPath { get; set; }

        public Color Color { get; set; }

        public bool ShowPointAnnotations { get; set; }

        public ObservableCollection<DataPointAnnotation> DataPointAnnotations
        {
            get { return dataPointAnnotations; }
        }
    }

    public partial class Series : SeriesBase
    {
    }

    public class CompositeSeries : SeriesBase
    {
        private readonly ObservableCollection<SeriesBase> subSeries = new ObservableCollection<SeriesBase>();

        public ObservableCollection<SeriesBase> SubSeries
        {
            get { return subSeries; }
        }

        public CompositionKind CompositionKind { get; set; }

        public bool ContinuousPalette { get; set; }

        public double BarRelativeBegin { get; set; }

        public double BarRelativeEnd { get; set; }
    }

    public enum LineDashStyle
    {
        Solid,
        Dash,
        Dot
    }

    public enum LineKind
    {
        Straight,
        TreatMissingPointsAsBreaks
    }

    public class LineSeries : Series
    {
        public double StrokeThickness { get; set; }

        public bool MarkerVisible { get; set; }

        public LineDashStyle DashStyle { get; set; }

        public LineKind LineKind { get; set; }
    }

    public class BarSeriesBase : Series
    {
        public bool UsesRectangleTemplate { get; set; }
    }

    public class BarSeries : BarSeriesBase
    {
    }

    public class BarSeriesRange : Series
    {
        public string FromPath { get; set; }
        public string ToPath { get; set; }
        public string ColorPath { get; set; }
    }

    public class PieSeries : Series
    {
    }

    /// <summary>
    /// One point of a series as the chart shows it.
    /// </summary>
    public partial class DataPoint
    {
        public SeriesBase Series { get; set; }
        public object X { get; set; }
        public object Y { get; set; }
        public object InputData { get; set; }
        public string ActualLabel { get; set; }
    }

    public class DataPointAnnotation : FrameworkElement
    {
        public DataTemplate Template { get; set; }
        public double RelativeX { get; set; }
        public double RelativeY { get; set; }
    }

    /// <summary>
    /// A row of a summary chart: its label and value.
    /// </summary>
    public class SummaryDataItem
    {
        public object X { get; set; }
        public double Value { get; set; }
        public double ComparisonValue { get; set; }
        public string Percent { get; set; }
        public double FontSize { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// The canvas a chart lets its owner draw on, with the geometry of a pie chart's circle.
    /// </summary>
    public class ChartDrawingCanvas : Canvas
    {
        public Point PieCenter { get; set; }
        public double PieRadius { get; set; }
    }
}
