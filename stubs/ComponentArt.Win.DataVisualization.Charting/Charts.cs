/*
 * Stands in for ComponentArt's chart controls (renderers): XY, pie, funnel and tree map charts and
 * the deltas strip. They carry the members the project calls and draw nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Charting
{
    public class XYChart : ChartBase
    {
        public object XYChartBackground { get; set; }
    }

    public class PieChart : ChartBase
    {
        public event EventHandler CustomDrawing;
    }

    public class Funnel : ChartBase
    {
    }

    public class TreeMapLevel : DependencyObject
    {
    }

    public class TreeMap : Control
    {
        private readonly ObservableCollection<TreeMapLevel> levels = new ObservableCollection<TreeMapLevel>();

        public ObservableCollection<TreeMapLevel> Levels
        {
            get { return levels; }
        }
    }

    public class XDeltasStrip : Control
    {
    }
}

namespace ComponentArt.Win.DataVisualization.Charting
{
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

    public class LegendItem : DependencyObject
    {
    }

    public class LegendItemCollection : ObservableCollection<LegendItem>
    {
    }

    public class SeriesSorter
    {
        public enum SortingKind
        {
            None,
            NumericDescending
        }

        public SortingKind Kind { get; set; }
    }
}
