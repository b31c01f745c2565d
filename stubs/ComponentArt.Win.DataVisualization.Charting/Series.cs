/*
 * Stands in for ComponentArt's chart and series controls (a renderer): a chart holds its data
 * series, a series the number format of its popups, a composite series its sub-series. Nothing is
 * drawn.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ComponentArt.Win.DataVisualization.Utils;

namespace ComponentArt.Win.DataVisualization.Charting
{
    public abstract class ChartBase : Control
    {
        private readonly ObservableCollection<SeriesBase> dataSeries = new ObservableCollection<SeriesBase>();

        public ObservableCollection<SeriesBase> DataSeries
        {
            get { return dataSeries; }
        }
    }

    public abstract class SeriesBase : FrameworkElement
    {
        public static readonly DependencyProperty PopupValueFormatProperty = DependencyProperty.Register(
            "PopupValueFormat", typeof(NumberFormat), typeof(SeriesBase), new PropertyMetadata(NumberFormat.Default));

        public NumberFormat PopupValueFormat
        {
            get { return (NumberFormat)GetValue(PopupValueFormatProperty); }
            set { SetValue(PopupValueFormatProperty, value); }
        }
    }

    public class CompositeSeries : SeriesBase
    {
        private readonly ObservableCollection<SeriesBase> subSeries = new ObservableCollection<SeriesBase>();

        public ObservableCollection<SeriesBase> SubSeries
        {
            get { return subSeries; }
        }
    }
}
