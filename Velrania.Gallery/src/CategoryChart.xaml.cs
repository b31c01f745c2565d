/*
 * Builds a category chart that plots aggregated measures per category. PopulateGESchema declares
 * the category, measure and optional sort inputs, and ConnectToDataProvider binds them to
 * DataSource and SortSource. Evaluate starts a refresh once those inputs are defined. Refresh and
 * RefreshLegend each queue a single dispatcher call, guarded by a flag. DoRefresh applies
 * orientation, margins and series style, then rebuilds the series. A form factor change captures
 * the active XYChart and FormFactor, and refreshing and legend layout both depend on them.
 * Settings round-trip as XML attributes, and any attribute that fails to parse is skipped.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Data;

using Velrania.Runtime;

using Parts;

namespace Velrania.Gallery {
    public sealed partial class CategoryChart : CategoryChartBase, ICanEvaluate {
        
        #region Construction and Loading Support
        
        /// <summary>
        /// These ids link the schema items to each other; MainSeriesId also ties
        /// mainSeriesDescriptor to mainSeriesItem through SeriesSchemaItemId.
        /// </summary>
        private string XCoordinateId = "XCoordinate";
        private string MainSeriesId = "MainSeries";
        private string SortingItemId = "Sorting";
        
        // inner margins for vertical and horizontal oriented charts
        private Thickness vertMargins = new Thickness(60, 20, 20, 35);
        /// <summary>
        /// Thickness order is left, top, right, bottom, so vertical charts get 35 at the bottom
        /// (60,20,20,35) and horizontal charts get 35 on the right (60,20,35,20).
        /// </summary>
        private Thickness horMargins = new Thickness(60, 20, 35, 20);
        
        /// <summary>
        /// The load and size handlers only lay out the legend once MFFCC_FormFactorChanged has set
        /// FormFactor; before that they do nothing.
        /// </summary>
        public CategoryChart() {
            
            InitializeComponent();
            this.SizeChanged += ChartSizeChanged;
            this.Loaded += ChartLoaded;
        }

        /// <summary>
        /// If the form factor is not known yet, needLegendRefresh stays as it is, so a later
        /// DoRefresh can still queue the legend layout.
        /// </summary>
        private void ChartLoaded(object sender, RoutedEventArgs e) {
            
            if (IsDisposed) {
                return;
            }

            if (FormFactor != null) {
                ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
                needLegendRefresh = false;
            }
        }

        private void ChartSizeChanged(object sender, SizeChangedEventArgs e) {
           
            if (IsDisposed) {
                return;
            }

            if (FormFactor != null) {
                // Uses the size carried by the event rather than ActualWidth and ActualHeight.
                ChartHelper.HandleLegend(ShowLegend, FormFactor, e.NewSize);
                needLegendRefresh = false;
            }
        }

        /// <summary>
        /// Guards one-time creation so the same schema item objects, and any Input assigned to
        /// them, survive repeated schema population.
        /// </summary>
        private bool schemaObjectsBuilt;
        
        private SeriesDescriptor mainSeriesDescriptor;
        private DashboardElementSchemaItem xCoordinateItem;
        private DashboardElementSchemaItem mainSeriesItem;
        private DashboardElementSchemaItem sortingItem;
        /// <summary>
        /// Set the first time Evaluate finds the inputs defined; HideChart shows the no-data notice
        /// only after this, so an element that was never configured shows neither the notice nor
        /// the chart.
        /// </summary>
        private bool inputEverDefined;

        public override void PopulateGESchema() {
            
            if (IsDisposed) {
                return;
            }
            
            // Without a data provider no schema is built, and the items stay null until a later
            // call.
            if (DataProvider == null)
            {
                return;
            }
            
            InputTableKind tableKind =  InputTableKind.AnyTable;
            
            if (!schemaObjectsBuilt) {
                
                // initialize this only once
                mainSeriesDescriptor = new SeriesDescriptor {
                    SeriesSchemaItemId = MainSeriesId
                };

                xCoordinateItem = new DashboardElementSchemaItem
                {
                    Id = XCoordinateId,
                    InputTableType = tableKind,
                    InputFieldType = InputColumnKind.StringField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn, //  only 1 category field
                    AggregationRule = AggregationKind.None,       
                    AvailableAggregationRules = AggregationKind.None, // none needed
                    Input = SimulatedDataManager.SimulatedCategoryTableRegion,
                    Description = "Category Coordinate"
                };

                // Shares the category item's table; its default Input joins two simulated measure
                // fields with a comma, which gives two series.
                mainSeriesItem = new DashboardElementSchemaItem {
                    Id = MainSeriesId,
                    SharesTableWithLeadingItem = true,
                    InputTableType =  tableKind,
                    InputFieldType = InputColumnKind.NumericField, 
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn, // handles 1 field as well
                    Input = SimulatedDataManager.SimulatedCategoryTableSales + "," + SimulatedDataManager.SimulatedCategoryTableSales2,
                                        
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.Sum | AggregationKind.Count | 
                        AggregationKind.Avg | AggregationKind.Max | AggregationKind.Min | 
                        AggregationKind.PopDev | AggregationKind.SampleDev,
                    Description = "Main Series"
                };

                // Starts with the same fields as the main series, so by default categories are
                // ordered by the totals of the plotted measures; with no alternative aggregation
                // rules, Sum is the only rule.
                sortingItem = new DashboardElementSchemaItem {
                     Id = SortingItemId,
                     InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn, // handles 1 field as well
                     InputFieldType = InputColumnKind.NumericField,   
                     InputTableType =  tableKind,                    
                    SharesTableWithLeadingItem = true,
                    Input = mainSeriesItem.Input,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.None,
                    Description = "Sort by total value of fields"
                };
               
                schemaObjectsBuilt = true;
            }
            
            // connect the schema items to the series descriptors
            SeriesDescriptors =  new Collection<SeriesDescriptor>();
            SeriesDescriptors.Add(mainSeriesDescriptor);
    
            // populate the schema
            Schema.Items.Clear();
            Schema.Add(xCoordinateItem);
            
            Schema.Add(mainSeriesItem);
            if (Sorter.IsNumeric) {
                // When the main series has moved to another table, the sort fields are reset to
                // the main series fields; within the same table the chosen sort fields are kept.
                if (sortingItem.TableName != mainSeriesItem.TableName) {
                    // here have to define sort source explicitly
                    sortingItem.Input = mainSeriesItem.Input;
                }
                Schema.Add(sortingItem);
            }
        }

        // visualization
        
        public enum VisualizationKind {
            /// <summary>
            /// Each value maps to a series style and composition in SetVisualization.
            /// </summary>
            BarsStacked,
            BarsSideBySide,
            BartsStacked100,
            StepArea
        }
        
        public static readonly DependencyProperty VisualizationProperty =
            DependencyProperty.Register("Visualization",
                typeof(VisualizationKind),
                typeof(CategoryChart),
                new PropertyMetadata(VisualizationKind.BarsStacked, OnVisualizationChanged));

        [UIProperty("Series Visualization")]
        public VisualizationKind Visualization
        {
            get { return (VisualizationKind)GetValue(VisualizationProperty); }
            set { SetValue(VisualizationProperty, value); }
        }

        /// <summary>
        /// A refresh is queued only in Normal runtime mode; in any other mode the new value is
        /// stored and nothing is redrawn here.
        /// </summary>
        private static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChart chart = (CategoryChart)o;
            if (chart.IsDisposed)
            {
                return;
            }
            
            if (chart.RuntimeMode == RuntimeMode.Running)
            {
                chart.Refresh();
            }
        }

        // orientation
        
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation",
                typeof(Orientation),
                typeof(CategoryChart),
                new PropertyMetadata(Orientation.Vertical, OnOrientationChanged));

        [UIProperty("Chart Orientation")]
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Same rule as for Visualization: only Normal runtime mode queues a refresh.
        /// </summary>
        private static void OnOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChart chart = (CategoryChart)o;
            if (chart.IsDisposed)
            {
                return;
            }
            
            if (chart.RuntimeMode == RuntimeMode.Running)
            {
                chart.Refresh();
            }
        }

        // legend
        
        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register("ShowLegend",
                typeof(bool),
                typeof(CategoryChart),
                new PropertyMetadata(false, OnShowLegendChanged));

        [UIProperty("Show Legend")]
        public bool ShowLegend
        {
            get { return (bool)GetValue(ShowLegendProperty); }
            set { SetValue(ShowLegendProperty, value); }
        }

        /// <summary>
        /// Only re-lays out the legend, not the series, and does so in every runtime mode.
        /// </summary>
        private static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChart chart = (CategoryChart)o;
            if (chart.IsDisposed)
            {
                return;
            }
            
            chart.RefreshLegend();
        }

        #endregion
    
        #region Data Handling
    
        private Thickness InnerMargins { get; set; }

        /// <summary>
        /// Must run after PopulateGESchema has built the items, because they are dereferenced here;
        /// SortSource is bound only when sorting is numeric, as in the schema.
        /// </summary>
        public override void ConnectToDataProvider() {
            DefineInputProperty("DataSource", mainSeriesItem.AggregatedByCategoryFieldVE(xCoordinateItem));
            if (Sorter.IsNumeric) {
                DefineInputProperty("SortSource", sortingItem.AggregatedByCategoryFieldVE(xCoordinateItem));
            }
        }

        public void Evaluate()
        {
            // lets handle the case when both sorting is numeric but sort source is not defined yet
            if (IsInputDefined("DataSource") && (!Sorter.IsNumeric || IsInputDefined("SortSource")))
            {
                // For example, with numeric sorting and DataSource defined but SortSource not yet
                // defined, nothing happens until a later Evaluate call.
                inputEverDefined = true;
                Refresh();
            }
        }
        
        #endregion
        #region Axes interaction

        public override ChartBase GetChart() {
            return CurrentXYChart;
        }
        
        #endregion
        #region Update Handling
      
        /// <summary>
        /// Coalesces calls: any number of RefreshLegend calls made before the dispatcher runs queue
        /// one DoRefreshLegend.
        /// </summary>
        private bool refreshLegendScheduled;
        
        public void RefreshLegend() {
            if (!refreshLegendScheduled) {
                refreshLegendScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefreshLegend);
            }
        }

        void DoRefreshLegend() {
            
            if (IsDisposed) {
                return;
            }
            
            // Cleared after the disposal check, so a disposed chart never queues another legend
            // refresh.
            refreshLegendScheduled = false;
            ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
        }
        
        private bool refreshScheduled;
        
        /// <summary>
        /// Same coalescing as the legend: changing Orientation and Visualization in one pass leads
        /// to a single DoRefresh.
        /// </summary>
        public override void Refresh() {
            if (!refreshScheduled) {
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }

        void DoRefresh() {
            
            if (IsDisposed) {
                return;
            }
            
            refreshScheduled = false;
            
            // GetChart returns CurrentXYChart, which is null until the first form factor change;
            // until then the refresh does nothing, but the cleared flag lets a later Refresh queue
            // again.
            if (GetChart() != null) {
                
                (GetChart() as XYChart).Orientation = Orientation;
                
                // The X axis is reversed only in horizontal mode and is explicitly reset when
                // switching back to vertical.
                if (Orientation == Orientation.Horizontal) {
                    CurrentXYChart.XAxis.Reversed = true;
                    InnerMargins = horMargins;
                }
                else {
                    CurrentXYChart.XAxis.Reversed = false;
                    InnerMargins = vertMargins;
                }
                
                // Must come before UpdateChart, because the descriptor's style and composition are
                // passed in when the series is created.
                SetVisualization();
                UpdateChart();
                
                // The legend is re-laid out after the series are rebuilt, at most once per form
                // factor change.
                if (needLegendRefresh) {
                    RefreshLegend();
                }
                needLegendRefresh = false;
            }
        }

        #endregion
        #region Visualization Handling
        
        /// <summary>
        /// Filled through the input property of the same name defined in ConnectToDataProvider.
        /// </summary>
        public GenericTable DataSource {
            get;
            set;
        }
        
        public GenericTable SortSource {
            get;
            set;
        }
        
        private void UpdateChart() {
            
            var ch = GetChart() as XYChart;
            
            if (ch == null) {
                return;
            }
            
            // Every update rebuilds the series from scratch; with no data the area stays empty.
            ch.XYChartMainArea.Clear();
            
            if (DataSource.IsNullOrEmpty()) {
                HideChart(true);
                return;
            }
            else { 
                HideChart(false);
            }
            
            if (Sorter.IsNumeric) {
                // The sort order is computed from SortSource over the sorting item's field names
                // before the series is built.
                Sorter.ComputeNumericOrder(SortSource, sortingItem.Input.FieldNames());
            }
            
            // Builds one composite series from the category item's first (and only) field and all
            // of the main series fields.
            ch.XYChartMainArea.Add(CreateCompositeSeries(
                DataSource, 
                mainSeriesDescriptor, 
                xCoordinateItem.Input.FieldNames()[0], 
                mainSeriesItem.Input.FieldNames(),
                false, 
                0));
            
            foreach (var axis in ch.Axes) {
                // With AdjustYRangeToValues true, no axis uses its reference value; with it false,
                // every axis does.
                axis.UseReferenceValue = !AdjustYRangeToValues;
            }
        }
        
        private void HideChart(bool toHide) {
            // If the container cannot be found by name, visibility is left unchanged.
            var mffcc = FindName("MyMFFCC") as FrameworkElement;
            if (mffcc == null) {
                return;
            }
            
            if (toHide) {
                // In Normal mode with empty data this returns without touching visibility, so the
                // chart keeps its current visibility and the notice stays as it was.
                if (RuntimeMode == RuntimeMode.Running) {
                    return;
                }
                NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                mffcc.Visibility = Visibility.Collapsed;
                
            } else {
                NoData.Visibility = Visibility.Collapsed;
                mffcc.Visibility = Visibility.Visible;
            }
        }
        
        private void SetVisualization() {
            
            // Stacked, side-by-side and 100% bars share the Bar style and differ only in
            // composition; StepArea is stacked AreaStep.
            switch (Visualization) {
                case VisualizationKind.BarsStacked:
                    mainSeriesDescriptor.SeriesStyle = "Bar";
                    mainSeriesDescriptor.CompositionKind = CompositionKind.Stacked;
                    break;
                
                case VisualizationKind.BarsSideBySide:
                     mainSeriesDescriptor.SeriesStyle = "Bar";
                     mainSeriesDescriptor.CompositionKind = CompositionKind.SideBySide;
                    break;
                
                case VisualizationKind.BartsStacked100:
                     mainSeriesDescriptor.SeriesStyle = "Bar";
                     mainSeriesDescriptor.CompositionKind = CompositionKind.Stacked100;
                    break;
                
                case VisualizationKind.StepArea:
                     mainSeriesDescriptor.SeriesStyle = "AreaStep";
                     mainSeriesDescriptor.CompositionKind = CompositionKind.Stacked;
                    break;
            }
        }
       
        private bool needLegendRefresh;
        private FormFactor FormFactor;
        private XYChart CurrentXYChart;

        /// <summary>
        /// Stores the new form factor and the first XYChart inside its content, which GetChart and
        /// legend handling rely on, then flags the legend for the queued refresh; the event args
        /// are cast to FormFactorChangedEventArgs.
        /// </summary>
        private void MFFCC_FormFactorChanged(object sender, EventArgs e) {

            if (IsDisposed) {
                return;
            }
            
            FormFactor = (e as FormFactorChangedEventArgs).NewFormFactor;
            CurrentXYChart = Velrania.Runtime.Utils.GetFirstDescendantOfType(FormFactor.Content as  DependencyObject, typeof(XYChart)) as XYChart;
            needLegendRefresh = true;
            
            Refresh();
        }

        #endregion
        #region Serialization
        
        /// <summary>
        /// Each value is written with ToString under the same attribute name that
        /// DeserializeProperties reads back with TryParse.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode) {

            if (IsDisposed) {
                return;
            }
            
            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("Visualization", Visualization.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("ShowLegend", ShowLegend.ToString());
            rootNode.SetAttribute("Orientation", Orientation.ToString());
            rootNode.SetAttribute("Sorting", Sorting.ToString());
            rootNode.SetAttribute("AdjustYRangeToValues", AdjustYRangeToValues.ToString());
        }
        
        /// <summary>
        /// Each attribute is parsed on its own, and a missing or invalid one leaves the current
        /// value. Setting Visualization or Orientation may queue a refresh, and ShowLegend queues a
        /// legend layout.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode) {
            
            if (IsDisposed) {
                return;
            }
            
            base.DeserializeProperties(rootNode);
            
            VisualizationKind visualization;
            if (Enum.TryParse<VisualizationKind>(rootNode.GetAttribute("Visualization"), out visualization)) {
                 Visualization = visualization;
            }
            
            NumberFormat numberFormat;
            if (Enum.TryParse<NumberFormat>(rootNode.GetAttribute("NumberFormat"), out numberFormat)) {
                NumberFormat = numberFormat;
            }
            
            bool showLegend;
            if (bool.TryParse(rootNode.GetAttribute("ShowLegend"), out showLegend)) {
                ShowLegend = showLegend;
            }
            
            Orientation orientation;
            if (Enum.TryParse<Orientation>(rootNode.GetAttribute("Orientation"), out orientation)) {
                Orientation = orientation;
            }
            
            SeriesSorter.SortingKind sorting;
            if (Enum.TryParse<SeriesSorter.SortingKind>(rootNode.GetAttribute("Sorting"), out sorting)) {
                Sorting = sorting;
            }
            
            bool adjust;
            if (bool.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out adjust)) {
                AdjustYRangeToValues = adjust;
            }
        }
        
        #endregion

        /// <summary>
        /// A resize of the plot marks the series for rebuilding and queues a refresh; a burst of
        /// resize events coalesces into one DoRefresh.
        /// </summary>
        private void ThisXYChart_SizeChanged(object sender, SizeChangedEventArgs e) {
            needsSeriesRebuilding = true;
            Refresh();
        }
    }
}
