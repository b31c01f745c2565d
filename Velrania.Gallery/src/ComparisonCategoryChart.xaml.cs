/*
 * Plots two aggregated category series, a main one and a comparison one, on the shared category
 * axis of one XY chart. PopulateGESchema builds the schema items once and registers them again on
 * each call. ConnectToDataProvider turns those items into input properties. Evaluate starts a
 * refresh once the required inputs exist. Refresh requests are merged into one queued DoRefresh,
 * which applies orientation, series styles and the series themselves. The chart instance only
 * becomes available when the form factor is set, and every setting round-trips through XML
 * attributes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;

using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;

using Velrania.Runtime;
using System.Xml;


namespace Velrania.Gallery
{
    public sealed partial class ComparisonCategoryChart : CategoryChartBase, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// Each member picks one style for the main series (SeriesDescriptors[0]) and one for the
        /// comparison series (SeriesDescriptors[1]); SetVisualization holds the mapping.
        /// </summary>
        public enum VisualizationKind
        {
            Bar,
            BarVsThinBar,
            LineVsBar,
            BarVsStepArea
        }

        /// <summary>
        /// Defaults to BarVsThinBar. A change triggers a refresh only in View runtime mode; in
        /// other modes the new value waits for the next refresh from a resize or an evaluation.
        /// </summary>
        public static readonly DependencyProperty VisualizationProperty =
            DependencyProperty.Register("Visualization",
            typeof(ComparisonCategoryChart.VisualizationKind),
            typeof(ComparisonCategoryChart),
            new PropertyMetadata(VisualizationKind.BarVsThinBar,
                OnVisualizationChanged));

        [UIProperty("Series Visualization")]
        public VisualizationKind Visualization
        {
            get { return (VisualizationKind)GetValue(VisualizationProperty); }
            set { SetValue(VisualizationProperty, value); }
        }

        static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (ComparisonCategoryChart)o;
            if (ch.IsDisposed) { return;}
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        /// <summary>
        /// Defaults to true. SetVisualization copies it into the comparison descriptor's
        /// ReuseMainSeriesColors on every refresh.
        /// </summary>
        public static readonly DependencyProperty ReuseColorsOnComparisonSeriesProperty =
            DependencyProperty.Register("ReuseColorsOnComparisonSeries",
                typeof(bool), typeof(ComparisonCategoryChart),
                new PropertyMetadata(true, OnReuseColorsOnComparisonSeriesChanged));

        [UIProperty("Reuse Colors on Comparison Series")]
        public bool ReuseColorsOnComparisonSeries
        {
            get { return (bool)GetValue(ReuseColorsOnComparisonSeriesProperty); }
            set { SetValue(ReuseColorsOnComparisonSeriesProperty, value); }
        }

        static void OnReuseColorsOnComparisonSeriesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonCategoryChart ch = (ComparisonCategoryChart)o;
            if (ch.IsDisposed) { return; }
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        /// <summary>
        /// Declared with new, so it hides the inherited Orientation and defaults to Horizontal.
        /// DoRefresh pushes it onto the XYChart and uses it to choose the axis direction and
        /// margins.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(System.Windows.Controls.Orientation), typeof(ComparisonCategoryChart),
                new PropertyMetadata(System.Windows.Controls.Orientation.Horizontal, new PropertyChangedCallback(OnOrientationChanged)));

        [UIProperty("Chart Orientation")]
        public new Orientation Orientation
        {
            get
            {
                return (Orientation)GetValue(OrientationProperty);
            }
            set
            {
                SetValue(OrientationProperty, value);
            }
        }

        static void OnOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (ComparisonCategoryChart)o;
            if (ch.IsDisposed) { return; }
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        public static readonly DependencyProperty ShowLegendProperty  = DependencyProperty.Register("ShowLegend", typeof(bool), typeof(ComparisonCategoryChart),
            new PropertyMetadata(false, OnShowLegendChanged));

        [UIProperty("Show Legend")]
        public bool ShowLegend    {
            get
            {
                return (bool)GetValue(ShowLegendProperty);
            }
            set
            {
                SetValue(ShowLegendProperty, value);
            }
        }

        /// <summary>
        /// Unlike the other settings, this one queues a legend refresh in every runtime mode, not
        /// only in View.
        /// </summary>
        static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (ComparisonCategoryChart)o;
            if (ch.IsDisposed) { return; }
            ch.RefreshLegend();
        }

        /// <summary>
        /// Any resize of the control leads to one merged Refresh. Loaded applies the legend
        /// immediately if a form factor is already known.
        /// </summary>
        public ComparisonCategoryChart()
        {
            InitializeComponent();
            this.SizeChanged += ComparisonCategoryChart_SizeChanged;
            Loaded += ChartLoaded;
        }

        /// <summary>
        /// If FormFactor is still null at load, the legend is applied later:
        /// MFFCC_FormFactorChanged sets needLegendRefresh, and DoRefresh then calls RefreshLegend.
        /// </summary>
        void ChartLoaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed) { return; }
            if (FormFactor != null)
            {
                ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
                needLegendRefresh = false;
            }
        }

        /// <summary>
        /// Both fields are assigned only in MFFCC_FormFactorChanged. Until then GetChart returns
        /// null and UpdateChart does nothing.
        /// </summary>
        XYChart CurrentXYChart;
        FormFactor FormFactor;

        void ComparisonCategoryChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsDisposed) { return; }
            Refresh();
        }

        /// <summary>
        /// These ids link each schema item to its series descriptor through SeriesSchemaItemId.
        /// </summary>
        private string XCoordinateId = "XCoordinate";
        private string MainSeriesId = "MainSeries";
        private string ComparisonSeriesId = "ComparisonSeries";
        private string SortingItemId = "Sorting";

        /// <summary>
        /// Guards one-time construction, so repeated PopulateGESchema calls reuse the same item
        /// objects and keep whatever inputs were assigned to them.
        /// </summary>
        bool schemaObjectsBuilt;
        SeriesDescriptor mainSeriesDescriptor;
        SeriesDescriptor comparisonSeriesDescriptor;
        DashboardElementSchemaItem xCoordinateItem;
        DashboardElementSchemaItem mainSeriesItem;
        DashboardElementSchemaItem comparisonSeriesItem;
        DashboardElementSchemaItem sortingItem;

        /// <summary>
        /// After the one-time build, every call replaces SeriesDescriptors with main then
        /// comparison. It also rebuilds the schema in a fixed order: category, main, comparison,
        /// then the sorting item when sorting is numeric. Without a data provider it does nothing.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null) { return; }

            const InputTableKind TableKind = InputTableKind.CategorialTable;

            if (!schemaObjectsBuilt)
            {
                mainSeriesDescriptor = new SeriesDescriptor
                {
                    SeriesSchemaItemId = MainSeriesId,
                    SeriesStyle = "Bar",
                    CompositionKind = CompositionKind.Simple,
                };

                // The StepArea style here is only a starting value; SetVisualization overwrites it
                // on the first refresh.
                comparisonSeriesDescriptor = new SeriesDescriptor
                {
                    SeriesSchemaItemId = ComparisonSeriesId,
                    SeriesStyle = "StepArea",
                    CompositionKind = CompositionKind.Simple
                };

                // The category item is a single field with no aggregation. It is the key that the
                // other items are aggregated by in ConnectToDataProvider.
                xCoordinateItem = new DashboardElementSchemaItem
                {
                    Id = XCoordinateId,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    InputFieldType = InputColumnKind.StringField,
                    InputTableType = TableKind,
                    AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                    AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedCategoryTableRegion,
                    Description = "Category Coordinate"
                };

                // Repeatable field: every field listed in Input feeds the main series. Values are
                // summed per category by default, and other aggregations can be chosen.
                mainSeriesItem = new DashboardElementSchemaItem
                {
                    Id = MainSeriesId,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    InputFieldType = InputColumnKind.StringField,
                    InputTableType = TableKind,
                    SharesTableWithLeadingItem = true,
                    Input = SimulatedDataManager.SimulatedCategoryTableSales + "," + SimulatedDataManager.SimulatedCategoryTableSales2,
                    AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.Count | AggregationKind.CountDistinct | AggregationKind.Max | AggregationKind.Min | AggregationKind.Sum | AggregationKind.Variance | AggregationKind.VariancePopulation,
                    Description = "Main Series"
                };

                comparisonSeriesItem = new DashboardElementSchemaItem
                {
                    Id = ComparisonSeriesId,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    InputFieldType = InputColumnKind.StringField,
                    InputTableType = TableKind,
                    SharesTableWithLeadingItem = true,
                    Input = SimulatedDataManager.SimulatedCategoryTableTarget + "," + SimulatedDataManager.SimulatedCategoryTableTarget2,
                    AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.Count | AggregationKind.CountDistinct | AggregationKind.Max | AggregationKind.Min | AggregationKind.Sum | AggregationKind.Variance | AggregationKind.VariancePopulation,
                    Description = "Comparison series"
                };

                // Starts with the main series fields and offers no other aggregation rule. Its
                // summed values form the numeric sort key for the categories.
                sortingItem = new DashboardElementSchemaItem
                {
                    Id = SortingItemId,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    InputFieldType = InputColumnKind.StringField,
                    InputTableType = TableKind,
                    SharesTableWithLeadingItem = true,
                    Input = mainSeriesItem.Input,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.None,
                    Description = "Sort by total value of fields"
                };

                schemaObjectsBuilt = true;
            }

            SeriesDescriptors = new System.Collections.ObjectModel.Collection<SeriesDescriptor>();
            SeriesDescriptors.Add(mainSeriesDescriptor);
            SeriesDescriptors.Add(comparisonSeriesDescriptor);

            Schema.Items.Clear();

            Schema.Add(xCoordinateItem);

            Schema.Add(mainSeriesItem);
            Schema.Add(comparisonSeriesItem);
            // When the main series has moved to another table, the sort input is reset to the main
            // series fields, so sort values come from the same table as the plotted data.
            if (Sorter.IsNumeric)
            {
                if (sortingItem.TableName != mainSeriesItem.TableName)
                {
                    sortingItem.Input = mainSeriesItem.Input;
                }
                Schema.Add(sortingItem);
            }
        }

        /// <summary>
        /// Takes the first XYChart inside the new form factor's content. It also flags the legend
        /// for refresh, because ChartHelper.HandleLegend is given the form factor.
        /// </summary>
        void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed) { return; }

            FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;

            CurrentXYChart = Velrania.Runtime.Utils.GetFirstDescendantOfType(FormFactor.Content as DependencyObject, typeof(XYChart)) as XYChart;

            needLegendRefresh = true;
            Refresh();
        }

        /// <summary>
        /// The 35-unit side moves with orientation: it is the bottom in vertical layout and the
        /// right side in horizontal layout. DoRefresh copies one of these into InnerMargins.
        /// </summary>
        private System.Windows.Thickness vertMargins = new Thickness(60, 20, 20, 35);
        private System.Windows.Thickness horMargins = new Thickness(60, 20, 35, 20);

        Thickness InnerMargins { get; set; }

        /// <summary>
        /// Each input is the item's values aggregated by the category field. SortSource is required
        /// only for numeric sorting, which matches the schema, and Evaluate waits for it in that
        /// case.
        /// </summary>
        public override void ConnectToDataProvider()
        {
            DefineInputProperty("MainSource", mainSeriesItem.AggregatedByCategoryFieldVE(xCoordinateItem));
            DefineInputProperty("CompSource", comparisonSeriesItem.AggregatedByCategoryFieldVE(xCoordinateItem));
            if (Sorter.IsNumeric)
            {
                DefineRequiredInputProperty("SortSource", sortingItem.AggregatedByCategoryFieldVE(xCoordinateItem));
            }
        }

        /// <summary>
        /// Marks the series for rebuilding before the merged refresh, so a resize of the inner
        /// chart regenerates them.
        /// </summary>
        void ThisXYChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            needsSeriesRebuilding = true;
            Refresh();
        }

        /// <summary>
        /// Set on the first complete evaluation and never cleared. HideChart shows the no-data
        /// panel only after this, so a chart that was never configured shows neither the panel nor
        /// the chart.
        /// </summary>
        bool inputEverDefined;

        /// <summary>
        /// Refreshes only when both sources are defined and, for numeric sorting, the sort source
        /// too. Otherwise the call has no effect.
        /// </summary>
        public void Evaluate()
        {
            if (IsInputDefined("MainSource") && (IsInputDefined("CompSource")))
            {
                if (!Sorter.IsNumeric || (Sorter.IsNumeric && IsInputDefined("SortSource")))
                {
                    inputEverDefined = true;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Named to match the input properties defined in ConnectToDataProvider.
        /// </summary>
        public GenericTable MainSource { get; set; }
        public GenericTable CompSource { get; set; }
        public GenericTable SortSource { get; set; }


        public override ChartBase GetChart()
        {
            return CurrentXYChart as ChartBase;        
        }

        /// <summary>
        /// Relies on PopulateGESchema having filled SeriesDescriptors with the main and comparison
        /// descriptor objects. Those are the same objects UpdateChart passes to
        /// CreateCompositeSeries, so the styles set here reach the new series.
        /// </summary>
        void SetVisualization()
        {
            SeriesDescriptors[0].CompositionKind = CompositionKind.Simple;
            SeriesDescriptors[1].CompositionKind = CompositionKind.Simple;
            SeriesDescriptors[1].ReuseMainSeriesColors = ReuseColorsOnComparisonSeries;

            switch (Visualization)
            {
                case VisualizationKind.Bar:
                    SeriesDescriptors[0].SeriesStyle = "Bar";
                    SeriesDescriptors[1].SeriesStyle = "Bar";
                    return;
                case VisualizationKind.BarVsThinBar:
                    SeriesDescriptors[0].SeriesStyle = "BarThickRight";
                    SeriesDescriptors[1].SeriesStyle = "BarThinLeft";
                    return;
                case VisualizationKind.BarVsStepArea:
                    SeriesDescriptors[0].SeriesStyle = "Bar";
                    SeriesDescriptors[1].SeriesStyle = "AreaStep";
                    return;
                case VisualizationKind.LineVsBar:
                    SeriesDescriptors[0].SeriesStyle = "Bar";
                    SeriesDescriptors[1].SeriesStyle = "Line";
                    return;
            }
        }

        /// <summary>
        /// True while a DoRefreshLegend is queued. Extra RefreshLegend calls before it runs add
        /// nothing, so a burst of calls gives one legend pass.
        /// </summary>
        bool refreshLegendScheduled = false;

        public void RefreshLegend()
        {
            if (!refreshLegendScheduled)
            {
                refreshLegendScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefreshLegend);
            }
        }

        void DoRefreshLegend()
        {
            if (IsDisposed) { return; }
            refreshLegendScheduled = false;

            if (FormFactor != null)
            {
                ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
                needLegendRefresh = false;
            }
        }

        /// <summary>
        /// Works like refreshLegendScheduled, but for DoRefresh. For example, a resize plus three
        /// property changes in one dispatcher cycle produce a single rebuild.
        /// </summary>
        bool refreshScheduled = false;

        public override void Refresh()
        {
            if (!refreshScheduled)
            {
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }

        /// <summary>
        /// The flag is cleared before the work, so a Refresh requested during this pass queues one
        /// more pass and is not lost.
        /// </summary>
        void DoRefresh()
        {
            if (IsDisposed) { return; }
            refreshScheduled = false;

            // Orientation is applied before the series are rebuilt. For example, Horizontal
            // reverses the category axis and selects margins (60, 20, 35, 20); Vertical keeps the
            // axis forward with (60, 20, 20, 35).
            if (GetChart() != null)
            {
                (GetChart() as XYChart).Orientation = Orientation;
                if (Orientation == global::System.Windows.Controls.Orientation.Horizontal)
                {
                    CurrentXYChart.XAxis.Reversed = true;
                    InnerMargins = horMargins;
                } else {
                    CurrentXYChart.XAxis.Reversed = false;
                    InnerMargins = vertMargins;
                }
            }

            SetVisualization();
            UpdateChart();

            // The legend is queued only after the series exist; the flag is cleared in either
            // case.
            if (needLegendRefresh)
            {
                RefreshLegend();
            }
            needLegendRefresh = false;
        }

        bool needLegendRefresh;

        /// <summary>
        /// Clears the plot area first, so every refresh builds both series from scratch instead of
        /// updating them.
        /// </summary>
        void UpdateChart()
        {
            var chart = GetChart() as XYChart;
            if (chart == null) { return; }

            chart.XYChartMainArea.Clear();

            // A null source returns without touching visibility, leaving an empty plot area. Only
            // an empty table triggers the no-data handling.
            if (this.MainSource == null || this.CompSource == null)
            {
                return;
            }

            if (Utils.IsNullOrEmpty(this.MainSource) || Utils.IsNullOrEmpty(this.CompSource))
            {
                HideChart(true);
                return;
            }

            HideChart(false);

            // The category order is computed before the series are created, from the sort table
            // and the sorting item's field names.
            if (Sorter.IsNumeric && this.SortSource != null)
            {
                Sorter.ComputeNumericOrder(this.SortSource, UtilsExt.FieldNames(sortingItem.Input));
            }

            // Both series use the first category field name as the x coordinate and their own
            // item's field list. The main series is passed false and 0, the comparison series true
            // and 1.
            chart.XYChartMainArea.Add(
                CreateCompositeSeries(this.MainSource, mainSeriesDescriptor, UtilsExt.FieldNames(xCoordinateItem.Input)[0], UtilsExt.FieldNames(mainSeriesItem.Input),
                    false, 0));

            chart.XYChartMainArea.Add(
                CreateCompositeSeries(this.CompSource, comparisonSeriesDescriptor, UtilsExt.FieldNames(xCoordinateItem.Input)[0], UtilsExt.FieldNames(comparisonSeriesItem.Input),
                    true, 1));

            // With AdjustYRangeToValues on, every axis stops using its reference value; with it
            // off, every axis uses it.
            foreach (Axis ax in chart.Axes)
            {
                ax.UseReferenceValue = !AdjustYRangeToValues;
            }
        }

        /// <summary>
        /// Does nothing if MyMFFCC is not found. In View mode a hide request changes nothing, so
        /// only the other modes swap the chart for the no-data panel. A show request always
        /// restores the chart and collapses the panel.
        /// </summary>
        void HideChart(bool toHide)
        {
            var mffcc = FindName("MyMFFCC") as FrameworkElement;
            if (mffcc != null)
            {
                if (toHide)
                {
                    if (RuntimeMode != RuntimeMode.Running)
                    {
                        NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;

                        mffcc.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    NoData.Visibility = Visibility.Collapsed;
                    mffcc.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Each setting is written as its ToString text under its property name.
        /// DeserializeProperties reads back the same attribute names.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) { return; }
            base.SerializeProperties(rootNode);

            rootNode.SetAttribute("Visualization", Visualization.ToString());
            rootNode.SetAttribute("ReuseColorsOnComparisonSeries", ReuseColorsOnComparisonSeries.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("ShowLegend", ShowLegend.ToString());
            rootNode.SetAttribute("Orientation", Orientation.ToString());
            rootNode.SetAttribute("Sorting", Sorting.ToString());
            rootNode.SetAttribute("AdjustYRangeToValues", AdjustYRangeToValues.ToString());
        }

        /// <summary>
        /// Each attribute is applied only if it parses; a missing or unparsable value keeps the
        /// current setting. The setters fire the change callbacks, whose View-mode refreshes are
        /// merged into one pass by refreshScheduled.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) { return; }
            base.DeserializeProperties(rootNode);

            VisualizationKind vk;
            if (Enum.TryParse<VisualizationKind>(rootNode.GetAttribute("Visualization"), out vk))
            {
                this.Visualization = vk;
            }

            bool rcocs;
            if (Boolean.TryParse(rootNode.GetAttribute("ReuseColorsOnComparisonSeries"), out rcocs))
            {
                this.ReuseColorsOnComparisonSeries = rcocs;
            }
            
            NumberFormat nf;
            if (Enum.TryParse<NumberFormat>(rootNode.GetAttribute("NumberFormat"), out nf))
            {
                this.NumberFormat = nf;
            }

            bool sl;
            if (Boolean.TryParse(rootNode.GetAttribute("ShowLegend"), out sl))
            {
                this.ShowLegend = sl;
            }

            System.Windows.Controls.Orientation o;
            if (Enum.TryParse<System.Windows.Controls.Orientation>(rootNode.GetAttribute("Orientation"), out o))
            {
                this.Orientation = o;
            }

            SeriesSorter.SortingKind sk;
            if (Enum.TryParse<SeriesSorter.SortingKind>(rootNode.GetAttribute("Sorting"), out sk))
            {
                this.Sorting = sk;
            }

            bool ya;
            if (Boolean.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out ya))
            {
                this.AdjustYRangeToValues = ya;
            }
        }
    }
}
