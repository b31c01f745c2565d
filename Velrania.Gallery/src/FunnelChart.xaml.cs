/*
 * Draws a funnel chart from a GenericTable that the data layer delivers into DataSource.
 * PopulateGESchema builds the input slots once and arranges them for the current DisplayMode,
 * ConnectToDataProvider binds DataSource to those slots, and Evaluate queues a redraw once that
 * input is defined. Refresh and RefreshLegend merge repeated requests into one queued pass, and
 * DoRefresh ends in BuildChart, which either binds the table or shows the design-time placeholder.
 * A form factor change picks the Funnel that is now active, and the settings are saved to and read
 * back from XML attributes.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;


namespace Velrania.Gallery
{
public sealed partial class FunnelChart : GalleryElement, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// These Ids name the schema items, and MainSeriesId also links the series descriptor to
        /// the main series item.
        /// </summary>
        public static string XCoordinateId = "XCoordinate";
        public static string MainSeriesId = "MainSeries";
        /// <summary>
        /// These two have no UI property. They are set only by DeserializeProperties, saved back by
        /// SerializeProperties, and applied to the chart when a form factor becomes active.
        /// </summary>
        private bool Is3D = false;
        private bool HasReflection = false;

        /// <summary>
        /// Rebuilt on every PopulateGESchema call and always holds just the main series descriptor.
        /// </summary>
        private Collection<SeriesDescriptor> SeriesDescriptors;

        #region Schema objects
            /// <summary>
            /// Makes sure the schema items are created once, so later calls, such as one after each
            /// DisplayMode change, reuse the same item instances.
            /// </summary>
            private bool schemaObjectsBuilt = false;

            private SeriesDescriptor mainSeriesDescriptor;
            private DashboardElementSchemaItem xCoordinateItem;
            private DashboardElementSchemaItem mainSeriesItem;
        #endregion


        /// <summary>
        /// Becomes true the first time the DataSource input is defined and never goes back.
        /// HideChart uses it to choose between the no-data placeholder and an empty area in design
        /// mode.
        /// </summary>
        private bool inputEverDefined = false;
        public FunnelChart()
        {
            InitializeComponent();
            // Both the Loaded and SizeChanged events go through Refresh, so a burst of events
            // produces a single queued redraw.
            this.Loaded += new RoutedEventHandler(PieChart_Loaded);
            this.SizeChanged += FunnelChart_SizeChanged;
        }

        void FunnelChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsDisposed) return;
            Refresh();
            
        }


        public override void PopulateGESchema()
        {       

            // Without a DataProvider the schema is left as it was.
            if (IsDisposed || DataProvider == null) return;
            if (!schemaObjectsBuilt)
            {
                mainSeriesDescriptor = new SeriesDescriptor()
                {
                    SeriesSchemaItemId = MainSeriesId,
                    SeriesStyle = "Pie"
                };

                // The category grouping column. It is added to the schema only in ByRows mode.
                xCoordinateItem = new DashboardElementSchemaItem()
                {
                    Id = XCoordinateId,

                    InputTableType  = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.StringField,
                    InputColumnCollectionKind=  InputColumnCollectionKind.AllColumns,

                    Input = SimulatedDataManager.SimulatedCategoryTableRegion,
                    Description = "Category Column"
                };


                // The measure column is summed by default. The other listed aggregations can be
                // chosen instead.
                mainSeriesItem = new DashboardElementSchemaItem()
                {
                    Id = MainSeriesId,
                    SharesTableWithLeadingItem = true,

                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    AggregationRule = AggregationKind.Sum,

                    AvailableAggregationRules = AggregationKind.Count | AggregationKind.Avg |
                                                       AggregationKind.Max | AggregationKind.Min | 
                                                       AggregationKind.VarP | AggregationKind.StDevP| 
                                                       AggregationKind.Sum,
                    Input = SimulatedDataManager.SimulatedCategoryTableSalesComposite,
                    Description = "Main Series"
                };
                schemaObjectsBuilt = true;
            }


            // Prepare the 'allowed series'
            SeriesDescriptors = new Collection<SeriesDescriptor>();
            SeriesDescriptors.Add(mainSeriesDescriptor);

            // The schema is rebuilt to match DisplayMode. ByRows gives the category item followed
            // by the main series, which shares its table. ByColumns gives only the main series,
            // with SharesTableWithLeadingItem set to false.
            Schema.Items.Clear();
            if (DisplayMode == SummaryChartDataDisplayMode.ByRows)
            {
                Schema.Add(xCoordinateItem);
            }
            mainSeriesItem.SharesTableWithLeadingItem = (DisplayMode == SummaryChartDataDisplayMode.ByRows);
            Schema.Add(mainSeriesItem);
        }

        /// <summary>
        /// This per-item overload does nothing. All binding happens in the overload without
        /// parameters.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
        }

        public override void ConnectToDataProvider()
        {
            // Nothing is bound until PopulateGESchema has created mainSeriesItem. In ByRows mode
            // the first field name of xCoordinateItem becomes the grouping column, so it needs at
            // least one entry.
            if (mainSeriesItem != null)
                if (DisplayMode == SummaryChartDataDisplayMode.ByColumns)
                    DefineInputProperty("DataSource", mainSeriesItem.SummaryByColumnsVE());
                else
                    DefineInputProperty("DataSource", mainSeriesItem.SummaryByRowsVE(xCoordinateItem.FieldNames[0]));
        }

        /// <summary>
        /// A plain property filled through the input named DataSource and read by BuildChart.
        /// Assigning it does not redraw anything; Evaluate does that.
        /// </summary>
        public ComponentArt.Win.DataVisualization.Data.GenericTable DataSource { get; set; }

        #region ICanEvaluate Members

        public void Evaluate()
        {
            // While the input is undefined, the chart is left untouched.
            if (this.IsInputDefined("DataSource") == true)
            {
                inputEverDefined = true;
                Refresh();
            }           
        }

        #endregion


        #region Properties


        [UIProperty("Number Format")]
        public ComponentArt.Win.DataVisualization.Utils.NumberFormat NumberFormat
        {
            get { return (ComponentArt.Win.DataVisualization.Utils.NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }
        /// <summary>
        /// The default format is Number.
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register("NumberFormat", typeof(ComponentArt.Win.DataVisualization.Utils.NumberFormat), typeof(FunnelChart), new PropertyMetadata(ComponentArt.Win.DataVisualization.Utils.NumberFormat.Number, OnNumberFormatChanged));
        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The new format is stored on the FormattingProxy's Tag right away. DoRefresh later
            // copies NumberFormat onto the chart's Tag as well.
            FunnelChart fc = (FunnelChart)o;
            if (fc.IsDisposed) return;
            Grid g = fc.Resources["FormattingProxy"] as Grid;
            g.Tag = e.NewValue;
            fc.Refresh();
        }


        [UIProperty("Data Structure")]
        public SummaryChartDataDisplayMode DisplayMode
        {
            get { return (SummaryChartDataDisplayMode)GetValue(DisplayModeProperty); }
            set { SetValue(DisplayModeProperty, value); }
        }
        /// <summary>
        /// The default is ByColumns, which means a single measure slot and no category slot.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty = DependencyProperty.Register("DisplayMode", typeof(SummaryChartDataDisplayMode), typeof(FunnelChart), new PropertyMetadata(SummaryChartDataDisplayMode.ByColumns, OnDisplayModeChanged));
        private static void OnDisplayModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FunnelChart fc = (FunnelChart)o;
            if (fc.IsDisposed)
                return;


            // In Run mode the simulated data is reduced first. The schema is rebuilt before the
            // input is reconnected, because ConnectToDataProvider reads the items that
            // PopulateGESchema arranges.
            if (fc.RuntimeMode == RuntimeMode.Running)
                fc.DataProvider.ReduceSimulatedData();
            fc.PopulateGESchema();
            fc.ConnectToDataProvider();
        }

        [UIProperty("Show Legend")]
        public bool ShowLegend
        {
            get { return (bool)GetValue(ShowLegendProperty); }
            set { SetValue(ShowLegendProperty, value); }
        }
        public static readonly DependencyProperty ShowLegendProperty = DependencyProperty.Register("ShowLegend", typeof(bool), typeof(FunnelChart), new PropertyMetadata(false, OnShowLegendChanged));
        private static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FunnelChart fc = (FunnelChart)o;
            if (fc.IsDisposed)
                return;
            // Changing the legend setting only redraws the legend, not the whole chart.
            fc.RefreshLegend();
        }

        #endregion


        public ComponentArt.Win.DataVisualization.Charting.Funnel GetChart()
        {
            return CurrentChart;
        }

        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            // The chart is the first Funnel inside the new form factor's Grid. If there is none,
            // CurrentChart is null and BuildChart does nothing.
            this.FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;
            ContentControl ct = this.FormFactor as ContentControl;
            Grid g = ct.Content as Grid;
            CurrentChart = g.GetFirstDescendantOfType(typeof(ComponentArt.Win.DataVisualization.Charting.Funnel)) as ComponentArt.Win.DataVisualization.Charting.Funnel;
            if (CurrentChart != null)
            {
                CurrentChart.Is3D = Is3D;
                CurrentChart.HasReflection = HasReflection;
                // Until real data arrives, the chart shows a fresh FunnelChartDataSource.
                CurrentChart.DataSource = DefaultDataSource();

                Refresh();
            }
        }


        protected override void OnDashboardStyleChanged()
        {
            // Any exception thrown while restyling is caught here and goes no further.
            try
            {
                Grid g = Resources["FormattingProxy"] as Grid;
                g.Background = AnnotationBackground();

                base.OnDashboardStyleChanged();
                // Outside Run mode no redraw is queued from here. The proxy background is still
                // updated.
                if (RuntimeMode == RuntimeMode.Running)
                    Refresh();
            }
            catch { }
        }

        protected override void OnLanguageChanged()
        {
            if (RuntimeMode == RuntimeMode.Running)
                Refresh();
        }


        /// <summary>
        /// Returns a brush derived from the foreground of the first TextBlock in the active form
        /// factor. Returns null when there is no form factor or no TextBlock.
        /// </summary>
        private Brush AnnotationBackground()
        {
            if (FormFactor == null) return null;
            var ta = FormFactor.GetFirstDescendantOfType(typeof(TextBlock)) as TextBlock;
            if (ta != null)
            {
                return TransparentBackground.Get(ta.Foreground);
            }

            return null;
        }

        private FormFactor FormFactor;
        private Funnel CurrentChart;

        /// <summary>
        /// The first call queues DoRefreshLegend, and later calls are ignored until it runs and
        /// clears the flag.
        /// </summary>
        private bool refreshLegendScheduled = false;
        public void RefreshLegend()
        {
            if (!refreshLegendScheduled)
            {
                refreshLegendScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefreshLegend);
            }
        }
        private void DoRefreshLegend()
        {
            if (IsDisposed) return;

            // The flag is cleared before the legend work, so a request made during it queues a new
            // pass. After disposal the flag stays set and nothing more is queued.
            refreshLegendScheduled = false;
            ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
        }

        /// <summary>
        /// The flag works the same way as refreshLegendScheduled, but for the full redraw done in
        /// DoRefresh.
        /// </summary>
        private bool refreshScheduled = false;
        public void Refresh()
        {
            if (!refreshScheduled)
            {
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }
        private void DoRefresh()
        {
            if (IsDisposed) return;

            // The background is recomputed on every pass so that it follows the current form
            // factor's text colour.
            Grid g = Resources["FormattingProxy"] as Grid;
            g.Background = AnnotationBackground();

            refreshScheduled = false;
            ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
            // The format reaches the chart's Tag only when a chart exists. The proxy is also set
            // here.
            if (CurrentChart != null)
            {
                ((FrameworkElement)CurrentChart).Tag = NumberFormat;
                Grid fp = Resources["FormattingProxy"] as Grid;
                fp.Tag = NumberFormat;
            }
            BuildChart();
        }

        /// <summary>
        /// Passing true in Run mode changes nothing, so the last visibility stays. Passing true in
        /// design mode collapses the chart and shows the placeholder only once input has been
        /// defined. Passing false always shows the chart and hides the placeholder.
        /// </summary>
        private void HideChart(bool toHide)
        {
            var xMFFCC = this.FindName("MFFCC") as FrameworkElement;
            if (xMFFCC == null) return;
        
            // In Design Mode show a placeholder
            if (toHide == true)
            {
                if (RuntimeMode == RuntimeMode.Running) return;
                NoData.Visibility = (inputEverDefined == true) ? Visibility.Visible : Visibility.Collapsed;
                xMFFCC.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                NoData.Visibility = System.Windows.Visibility.Collapsed;
                xMFFCC.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void PieChart_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed) return;
            Refresh();
        }

        /// <summary>
        /// Returns a new FunnelChartDataSource on every call.
        /// </summary>
        public object DefaultDataSource()
        {
            return new FunnelChartDataSource();
        }

        private void BuildChart()
        {
            if (CurrentChart == null) return;

            // When there is no data, the chart's current data source is kept and only the
            // visibility changes.
            if (DataSource.IsNullOrEmpty())
            {
                HideChart(true);
                return;
            }
            else
            {
                HideChart(false);
            }
            if (RuntimeMode == RuntimeMode.Running)
                CurrentChart.DataSource = null;


            CurrentChart.DataSource = DataSource;
            // Labels are read from the table member X and values from the member Value.
            CurrentChart.LabelPath = "X";
            CurrentChart.ValuePath = "Value";
        }

        #region Save/Load
        /// <summary>
        /// Each setting is written with ToString under its property name, and DeserializeProperties
        /// reads the same attribute names.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) return;

            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("DisplayMode", DisplayMode.ToString());
            rootNode.SetAttribute("Is3D", Is3D.ToString());
            rootNode.SetAttribute("HasReflection", HasReflection.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("ShowLegend", ShowLegend.ToString());
            
        }
        /// <summary>
        /// An attribute that is missing or cannot be parsed leaves the current value unchanged.
        /// Assigning DisplayMode rebuilds the schema and reconnects only when the value actually
        /// differs, and NumberFormat and ShowLegend likewise queue redraws only on a change.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed) return;
            
            base.DeserializeProperties(rootNode);
            SummaryChartDataDisplayMode dm;
            if (Enum.TryParse(rootNode.GetAttribute("DisplayMode"), out dm))
                DisplayMode = dm;

            bool b;
            if (Boolean.TryParse(rootNode.GetAttribute("Is3D"), out b))
                Is3D = b;
            if (Boolean.TryParse(rootNode.GetAttribute("HasReflection"), out b))
                HasReflection = b;
            ComponentArt.Win.DataVisualization.Utils.NumberFormat val;
            if (Enum.TryParse(rootNode.GetAttribute("NumberFormat"), out val))
                NumberFormat = val;
            bool sl;
            if (Boolean.TryParse(rootNode.GetAttribute("ShowLegend"), out sl))
                ShowLegend = sl;
            

        }
        #endregion
	}
}
