/*
 * Turns a category/value table into a pie, donut or donut-with-total chart inside a dashboard
 * element. PopulateGESchema declares the inputs for the current DisplayMode, and
 * ConnectToDataProvider binds them to the "DataSource" input. Once that input exists, Evaluate and
 * every property callback go through Refresh, which queues a single DoRefresh on the dispatcher
 * queue. DoRefresh lays out the legend, applies the visualization and rebuilds the series from
 * PrepareDataSource, which also stores the grand total on the view model for the centre label
 * drawn in ThisPieChart_CustomDrawing. The chart instance only becomes available after the
 * form-factor control reports its form factor, and settings round-trip through XML attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;
using Parts;

namespace Velrania.Gallery
{
    public sealed partial class PieChart : GalleryElement, ICanEvaluate
    {

        /// <summary>
        /// Inner-hole radius as a fraction of the pie radius for DonutWithTotal.
        /// ThisPieChart_CustomDrawing scales PieRadius by the same value to size the total box, so
        /// the box always fits inside the hole and both uses change together.
        /// </summary>
        private static double relativeRadiusWithTotal = 0.6;

        /// <summary>
        /// Inner-hole radius fraction for the plain Donut kind, half the with-total value, because
        /// no label has to fit inside the hole.
        /// </summary>
        private static double relativeRadiusWithoutTotal = 0.3;

        /// <summary>
        /// Members are converted to NumberFormat by a plain integer cast in
        /// OnNumberFormatWOPChanged, so each member's position must equal the value of the
        /// NumberFormat member it stands for.
        /// </summary>
        public enum NumberFormatWithoutPercent
        {
            General,
            Abbreviated,
            DefaultCurrency,
            DefaultCurrencyWithDecimals,
            AbbreviatedDefaultCurrency
        }

        public enum VisualizationKind
        {
            Pie,
            Donut,
            DonutWithTotal
        }

        public enum AnnotationVisualizationKind
        {
            None,
            ValueOnChart,
            PercentageOnChart,
            ValueOnLegend,
            PercentageOnLegend,
            ValueOnChartPercentageOnLegend,
            PercentageOnChartValueOnLegend
        }

        /// <summary>
        /// One row of the lookup that turns an AnnotationVisualizationKind into behaviour. A null
        /// PointsAnnotationTemplate turns slice labels off in BuildChart, and ShowPercents makes
        /// the series read Percent instead of Value. ShowPercentsOnLegend and
        /// LegendAnnotationTemplate are handed to the view model for the legend.
        /// </summary>
        class AnnotationSchema
        {
            public DataTemplate PointsAnnotationTemplate { get; set; }
            public DataTemplate TotalAnnotationTemplate { get; set; }
            public DataTemplate LegendAnnotationTemplate { get; set; }
            public bool ShowPercents { get; set; }
            public bool ShowPercentsOnLegend { get; set; }
        }

        /// <summary>
        /// Filled once in the constructor with one entry per enum member.
        /// OnAnnotationVisualizationChanged indexes it directly, so an enum member without an entry
        /// would throw KeyNotFoundException.
        /// </summary>
        Dictionary<AnnotationVisualizationKind, AnnotationSchema> annotationVisualizationSchemas = new Dictionary<AnnotationVisualizationKind, AnnotationSchema>();
        /// <summary>
        /// Schema in effect now. It is read by BuildChart for slice labels and value path, and by
        /// the custom drawing for the total template.
        /// </summary>
        AnnotationSchema annotationVisualizationSchema;

        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register("DisplayMode", typeof(SummaryChartDataDisplayMode), typeof(PieChart),
            new PropertyMetadata(SummaryChartDataDisplayMode.ByColumns, OnDisplayModeChanged));

        public static readonly DependencyProperty NumberFormatProperty =
            DependencyProperty.Register("NumberFormat", typeof(NumberFormat), typeof(PieChart), new PropertyMetadata(NumberFormat.AbbreviatedDefaultCurrency, OnNumberFormatChanged));

        /// <summary>
        /// Designer-facing format without a percent option. Its callback only forwards the value to
        /// NumberFormat, which is what the view model and the refresh actually use.
        /// </summary>
        public static readonly DependencyProperty NumberFormatWOPProperty =
            DependencyProperty.Register("NumberFormatWOP", typeof(NumberFormatWithoutPercent), typeof(PieChart), new PropertyMetadata(NumberFormatWithoutPercent.AbbreviatedDefaultCurrency, OnNumberFormatWOPChanged));

        /// <summary>
        /// Passed to the view model, which formats the centre total with it separately from the
        /// slice values.
        /// </summary>
        public static readonly DependencyProperty NumberFormatForTotalProperty =
           DependencyProperty.Register("NumberFormatForTotal", typeof(NumberFormat), typeof(PieChart), new PropertyMetadata(NumberFormat.General, OnNumberFormatForTotalChanged));
        
        #region Schema Section

        /// <summary>
        /// Built once and reused across schema rebuilds, so SeriesStyle and ShowPointsAnnotation
        /// set on it survive a DisplayMode change.
        /// </summary>
        SeriesDescriptor mainSeriesDescriptor;

        public static string XCoordinateId = "XCoordinate";
        public static string MainSeriesId = "MainSeries";
        public static string DataSourceId = "DataSource";

        /// <summary>
        /// Both main-series items share MainSeriesId and only one is put in the schema at a time.
        /// The ByRows variant takes a single column that shares its table with the category column.
        /// </summary>
        DashboardElementSchemaItem xCoordinateItem;
        DashboardElementSchemaItem mainSeriesItem;
        DashboardElementSchemaItem mainSeriesByRowItem;
        DashboardElementSchemaItem dataSourceItem;

        /// <summary>
        /// Was initialized in runtime 1-time
        /// </summary>
        bool schemaObjectsBuilt = false;

        #endregion

        Size geSize;

        /// <summary>
        /// InitializeComponent must run before InitializeAnnotationSchemas, because the schemas
        /// look up templates in the XAML resources it loads.
        /// </summary>
        public PieChart()
        {
            InitializeComponent();
            
            Loaded += PieChart_Loaded;
            SizeChanged += new SizeChangedEventHandler(PieChart_SizeChanged);

            InitializeAnnotationSchemas();
        }

        void PieChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            geSize = e.NewSize;

            // Legend layout depends on the element size, so it is redone after a resize, but only
            // in interactive mode.
            if (RuntimeMode == RuntimeMode.Running)
                RefreshLegend();
        }

        private void InitializeAnnotationSchemas()
        {
            // Every kind keeps TotalValueTemplate, so the donut centre shows the total whatever
            // the slice and legend settings are.
            annotationVisualizationSchemas[AnnotationVisualizationKind.None] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = null,
                LegendAnnotationTemplate = null,
                ShowPercents = false,
                ShowPercentsOnLegend = false,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.ValueOnChart] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = Resources["DPATemplate"] as DataTemplate,
                LegendAnnotationTemplate = null,
                ShowPercents = false,
                ShowPercentsOnLegend = false,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.PercentageOnChart] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = Resources["DPATemplatePercent"] as DataTemplate,
                LegendAnnotationTemplate = null,
                ShowPercents = true,
                ShowPercentsOnLegend = false,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.ValueOnLegend] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = null,
                LegendAnnotationTemplate = Resources["DPATemplate"] as DataTemplate,
                ShowPercents = false,
                ShowPercentsOnLegend = false,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.PercentageOnLegend] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = null,
                LegendAnnotationTemplate = Resources["DPATemplatePercent"] as DataTemplate,
                ShowPercents = true,
                ShowPercentsOnLegend = true,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.ValueOnChartPercentageOnLegend] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = Resources["DPATemplate"] as DataTemplate,
                LegendAnnotationTemplate = Resources["DPATemplatePercent"] as DataTemplate,
                ShowPercents = false,
                ShowPercentsOnLegend = true,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            annotationVisualizationSchemas[AnnotationVisualizationKind.PercentageOnChartValueOnLegend] = new AnnotationSchema()
            {
                PointsAnnotationTemplate = Resources["DPATemplatePercent"] as DataTemplate,
                LegendAnnotationTemplate = Resources["DPATemplate"] as DataTemplate,
                ShowPercents = true,
                ShowPercentsOnLegend = false,
                TotalAnnotationTemplate = Resources["TotalValueTemplate"] as DataTemplate
            };

            // Matches the default of AnnotationVisualizationProperty. A property-changed callback
            // never fires for the default value, so without this line the schema would stay null
            // until the user changed the setting.
            annotationVisualizationSchema = annotationVisualizationSchemas[AnnotationVisualizationKind.ValueOnChart];
        }

        void PieChart_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed)
                return;

            // FormFactor is only known after MFFCC_FormFactorChanged. Until then legend sizing is
            // skipped and DoRefreshLegend handles it later.
            if (FormFactor != null)
                ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));

            // Does nothing until the DataSource input is defined. Evaluate triggers the first real
            // build.
            Refresh();
        }

        protected override void OnDashboardStyleChanged()
        {
            // Keeps the shared resource's background in step with the new style's text colour
            // before the base class applies the style.
            var grid = Resources["FormattingProxy"] as Grid;
            grid.Background = AnnotationBackground();

            base.OnDashboardStyleChanged();

            if (RuntimeMode == RuntimeMode.Running)
                Refresh();
        }

        [UIProperty("Data Structure")]
        public SummaryChartDataDisplayMode DisplayMode
        {
            get
            {
                return (SummaryChartDataDisplayMode)GetValue(DisplayModeProperty);
            }
            set
            {
                SetValue(DisplayModeProperty, value);
            }
        }

        /// <summary>
        /// A mode change alters which schema items exist, so the schema is rebuilt first. In
        /// interactive mode the simulated data is then reduced and the input reconnected before
        /// redrawing, so the chart does not refresh against the old input shape.
        /// </summary>
        static void OnDisplayModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            if (element.IsDisposed)
                return;

            element.PopulateGESchema();

            if (element.RuntimeMode == RuntimeMode.Running)
            {
                element.DataProvider.ReduceSimulatedData();
                element.ConnectToDataProvider();
                element.Refresh();
            }
        }

        public NumberFormat NumberFormat
        {
            get
            {
                return (NumberFormat)GetValue(NumberFormatProperty);
            }
            set
            {
                SetValue(NumberFormatProperty, value);
            }
        }

        static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            if (element.IsDisposed)
                return;

            // Mirrored into the view model before refreshing, so legend and total formatting pick
            // up the new format together with the slices.
            element.ViewModel.NumberFormat = (NumberFormat)e.NewValue;
            element.Refresh();
        }

        [UIProperty("Number Format")]
        public NumberFormatWithoutPercent NumberFormatWOP
        {
            get
            {
                return (NumberFormatWithoutPercent)GetValue(NumberFormatWOPProperty);
            }
            set
            {
                SetValue(NumberFormatWOPProperty, value);
            }
        }

        static void OnNumberFormatWOPChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            // Setting NumberFormat runs OnNumberFormatChanged, so this one assignment also updates
            // the view model and schedules a refresh. Example: AbbreviatedDefaultCurrency (integer
            // 4) becomes the NumberFormat member whose value is 4.
            element.NumberFormat = (NumberFormat)(NumberFormatWithoutPercent)e.NewValue;
        }

        public NumberFormat NumberFormatForTotal
        {
            get
            {
                return (NumberFormat)GetValue(NumberFormatForTotalProperty);
            }
            set
            {
                SetValue(NumberFormatForTotalProperty, value);
            }
        }

        static void OnNumberFormatForTotalChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;
            // The view model only exists after CreateViewModel, and a change may arrive earlier,
            // such as while XAML is loaded or properties are deserialized.
            if (element.ViewModel != null)
            {
                element.ViewModel.NumberFormatForTotal = (NumberFormat)e.NewValue;
            }
        }

        /// <summary>
        /// Handler of the GetGESchema request from the data provider.
        /// This method fills in the GESchema object.
        /// </summary>
        public override void PopulateGESchema()
        {
            // Without a data provider there is nothing to describe, so the schema and
            // SeriesDescriptors are left as they are.
            if (IsDisposed || DataProvider == null)
                return;

            // Items are created once per instance so designer selections stored on them (Input,
            // FieldNames) persist when the schema is rebuilt for a new mode.
            if (!schemaObjectsBuilt)
            {
                #region Schema Descriptor

                mainSeriesDescriptor = new SeriesDescriptor
                {
                    SeriesSchemaItemId = MainSeriesId,
                    SeriesStyle = "Pie"
                };

                #endregion

                #region Schema Items

                xCoordinateItem = new DashboardElementSchemaItem
                {
                    Id = XCoordinateId,
                    InputTableType = InputTableKind.CategorialTable,
                    InputFieldType = InputColumnKind.StringField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = AggregationKind.None,
                    AvailableAggregationRules = AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedCategoryTableRegion,
                    Description = "Category Column",                                    
                };

                mainSeriesItem = new DashboardElementSchemaItem
                {
                    Id = MainSeriesId,
                    InputTableType = InputTableKind.CategorialTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All,
                    Input = SimulatedDataManager.SimulatedCategoryTableSalesComposite,
                    Description = "Main Series",
                };

                mainSeriesByRowItem = new DashboardElementSchemaItem
                {
                    Id = MainSeriesId,
                    InputTableType = InputTableKind.CategorialTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All,
                    Input = SimulatedDataManager.SimulatedCategoryTableSales,
                    SharesTableWithLeadingItem = true,
                    Description = "Main Series Column",
                };

                dataSourceItem = new DashboardElementSchemaItem()
                {
                    Id = DataSourceId,
                    IsDesignerVisible = false,

                };

                schemaObjectsBuilt = true;
                #endregion
            }

            // A new collection on every call, but it always holds the same mainSeriesDescriptor
            // instance. Code that reads SeriesDescriptors[0] depends on this method having run at
            // least once.
            this.SeriesDescriptors = new Collection<SeriesDescriptor>();
            SeriesDescriptors.Add(mainSeriesDescriptor);

            Schema.Items.Clear();
            // ByRows needs a category column plus one value column. ByColumns takes only the value
            // item, whose columns themselves become the categories.
            if (DisplayMode == SummaryChartDataDisplayMode.ByRows)
            {
                Schema.Add(xCoordinateItem);
                Schema.Add(mainSeriesByRowItem);
            }
            else
            {
                Schema.Add(mainSeriesItem);
            }
            // Always appended last and hidden from the designer. It gives the element's
            // "DataSource" input a place in the schema.
            Schema.Add(dataSourceItem);
        }

        public override void ConnectToDataProvider()
        {
            // Rebinds the required "DataSource" input from whichever item matches the mode. The
            // ByRows branch reads xCoordinateItem.FieldNames[0], so a category column must be
            // chosen before this runs.
            if (DisplayMode == SummaryChartDataDisplayMode.ByColumns)
            {
                DefineRequiredInputProperty("DataSource", mainSeriesItem.SummaryByColumnsVE());
            }
            else
            {
                DefineRequiredInputProperty("DataSource", mainSeriesByRowItem.SummaryByRowsVE(xCoordinateItem.FieldNames[0]));
            }
        }

        /// <summary>
        /// PrepareDataSource expects this table to have an "X" column holding strings and a "Value"
        /// column holding boxed doubles. Other types fail at the casts.
        /// </summary>
        public GenericTable DataSource { get; set; }

        /// <summary>
        /// Set on the first successful Evaluate. HideChart uses it to show the no-data panel only
        /// after real input has ever arrived, not while nothing is connected yet.
        /// </summary>
        bool inputEverDefined = false;

        /// <summary>
        /// Runs when the provider asks for evaluation. It refreshes only when the input is defined,
        /// which also unlocks the early return in Refresh.
        /// </summary>
        public void Evaluate()
        {
            if (IsInputDefined("DataSource"))
            {
                inputEverDefined = true;
                Refresh();
            }
        }

        [UIProperty("Series Visualization")]
        public VisualizationKind Visualization
        {
            get
            {
                return (VisualizationKind)GetValue(VisualizationProperty);
            }
            set
            {
                SetValue(VisualizationProperty, value);
            }
        }

        static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            if (element.IsDisposed)
                return;

            element.Refresh();
        }
        public static readonly DependencyProperty VisualizationProperty =
            DependencyProperty.Register("Visualization", typeof(VisualizationKind), typeof(PieChart), new PropertyMetadata(VisualizationKind.DonutWithTotal, OnVisualizationChanged));

        [UIProperty("Value Display Mode")]
        public AnnotationVisualizationKind AnnotationVisualization
        {
            get
            {
                return (AnnotationVisualizationKind)GetValue(AnnotationVisualizationProperty);
            }
            set
            {
                SetValue(AnnotationVisualizationProperty, value);
            }
        }

        static void OnAnnotationVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            // Switches the schema first, so that the refresh below already sees the new templates
            // and percent flags.
            element.annotationVisualizationSchema = element.annotationVisualizationSchemas[(AnnotationVisualizationKind)e.NewValue];

            // Only the legend side goes to the view model here. The slice side is read from the
            // schema by BuildChart.
            element.ViewModel.ShowPercent = element.annotationVisualizationSchema.ShowPercentsOnLegend;
            element.ViewModel.SetFormatterTemplate(element.annotationVisualizationSchema.LegendAnnotationTemplate);

            if (element.RuntimeMode == RuntimeMode.Running)
            {
                element.Refresh();
                element.RefreshLegend();
            }
        }
        public static readonly DependencyProperty AnnotationVisualizationProperty =
            DependencyProperty.Register("AnnotationVisualization", typeof(AnnotationVisualizationKind), typeof(PieChart), new PropertyMetadata(AnnotationVisualizationKind.ValueOnChart, OnAnnotationVisualizationChanged));

        [UIProperty("Show Legend")]
        public bool ShowLegend
        {
            get
            {
                return (bool)GetValue(ShowLegendProperty);
            }
            set
            {
                SetValue(ShowLegendProperty, value);
            }
        }

        static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PieChart element = (PieChart)o;

            if (element.IsDisposed)
                return;

            // A queued legend refresh. No full rebuild is needed, because the legend is laid out
            // separately from the series.
            element.RefreshLegend();
        }
        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register("ShowLegend", typeof(bool), typeof(PieChart), new PropertyMetadata(false, OnShowLegendChanged));

        internal ChartBase GetChart()
        {
            // Null until MFFCC_FormFactorChanged has found the chart inside the current form
            // factor.
            return CurrentPieChart;
        }

        ComponentArt.Win.DataVisualization.Charting.PieChart CurrentPieChart;

        FormFactor FormFactor;

        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
                return;

            FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;

            // Searches the new form factor's content for the first chart element, so the chart
            // instance follows whichever form factor is showing.
            CurrentPieChart = Utils.GetFirstDescendantOfType(FormFactor.Content as DependencyObject, typeof(ChartBase)) as ComponentArt.Win.DataVisualization.Charting.PieChart;

            
            // Slice labels are allowed only in the "Big" form factor. BuildChart combines this
            // flag with the schema's point template.
            SeriesDescriptors[0].ShowPointsAnnotation = ((FormFactorChangedEventArgs)e).NewFormFactor.Name == "Big";

            Refresh();
        }

        bool refreshLegendScheduled = false;
        public void RefreshLegend()
        {
            // Skipped while a full refresh is pending, because DoRefresh runs DoRefreshLegend
            // itself. This keeps at most one legend pass queued.
            if (!refreshLegendScheduled && !refreshScheduled)
            {
                refreshLegendScheduled = true;
                ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(DoRefreshLegend);
            }
        }

        private void DoRefreshLegend()
        {
            if (IsDisposed)
                return;

            // The flag is cleared and any remaining queued copy is removed, so later RefreshLegend
            // calls can queue again.
            refreshLegendScheduled = false;
            ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.RemoveMethod(DoRefreshLegend);

            // Read from the control on each pass instead of trusting the cached field, which may
            // still be null if no form-factor event has fired yet.
            FormFactor = this.MFFCC.CurrentFormFactor;

            ChartHelper.SetLegendItemsTemplate(ShowLegend, FormFactor, null);
            ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
        }

        bool refreshScheduled;

        public void Refresh()
        {
            // Before the input exists there is nothing to draw. Callers therefore need no check of
            // their own.
            if (!IsInputDefined("DataSource"))
                return;

            // Coalesces bursts of property changes into one DoRefresh on the dispatcher queue.
            // Example: changing Visualization and NumberFormat in a row queues a single rebuild.
            if (!refreshScheduled)
            {
                refreshScheduled = true;
                ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }

        PieChartViewModel ViewModel;

        private void DoRefresh()
        {
            if (IsDisposed)
                return;

            // Both flags are cleared because this pass also covers the legend. A RefreshLegend
            // call made while a full refresh was pending is satisfied here.
            refreshScheduled = false;
            refreshLegendScheduled = false;
            ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.RemoveMethod(DoRefresh);

            // Legend first, then the chart kind, then the series. BuildChart reads the SeriesStyle
            // that SetVisualization has just written.
            DoRefreshLegend();
            SetVisualization();

            // The shared formatting resource is kept in step with the view model's number format
            // and the current text colour on every build.
            var grid = Resources["FormattingProxy"] as Grid;
            grid.Tag = ViewModel.NumberFormat;
            grid.Background = AnnotationBackground();

            BuildChart();
        }

        /// <summary>
        /// The brush is derived from the foreground of the collapsed TextB element, which takes on
        /// the dashboard style's text colour. Returns null if that element cannot be found.
        /// </summary>
        private System.Windows.Media.Brush AnnotationBackground()
        {
            // We need to honor the font color for annotations:

            var tb = FindName("TextB") as TextBlock;
            if (tb != null)
                return TransparentBackground.Get(tb.Foreground);

            return null;
        }

        private void SetVisualization()
        {
            // The chart may still be null, so only the descriptor's SeriesStyle is updated then.
            // BuildChart applies the chart kind again from that string once the chart exists.
            var pc = GetChart() as ComponentArt.Win.DataVisualization.Charting.PieChart;

            var seriesDescriptor = SeriesDescriptors[0];

            switch (Visualization)
            {
                case VisualizationKind.Pie:
                    seriesDescriptor.SeriesStyle = "Pie";
                    if (pc != null)
                        pc.ChartKind = PieChartKind.Pie;
                    break;
                case VisualizationKind.Donut:
                    seriesDescriptor.SeriesStyle = "Donut";
                    if (pc != null)
                    {
                        pc.ChartKind = PieChartKind.Donut;
                        pc.RelativeInnerCircleRadius = relativeRadiusWithoutTotal;
                    }
                    break;
                case VisualizationKind.DonutWithTotal:
                    seriesDescriptor.SeriesStyle = "DonutWithTotal";
                    if (pc != null)
                    {
                        pc.ChartKind = PieChartKind.Donut;
                        pc.RelativeInnerCircleRadius = relativeRadiusWithTotal;
                    }
                    break;
            }
        }

        /// <summary>
        /// Swaps the chart and the no-data panel. Hidden keeps the chart's layout space, while
        /// Collapsed removes the panel from layout.
        /// </summary>
        void HideChart(bool toHide)
        {
            var mffcc = FindName("MFFCC") as FrameworkElement;
            if (mffcc == null)
                return;

            if (toHide)
            { 
                // In interactive mode an empty source leaves the visibility untouched, so the last
                // drawn state stays on screen.
                if (RuntimeMode == RuntimeMode.Running)
                    return;

                // The no-data panel appears only after input has ever been defined. Before that
                // both the panel and the chart are out of sight.
                this.NoData.Visibility = (inputEverDefined) ? Visibility.Visible : Visibility.Collapsed;
                mffcc.Visibility = Visibility.Hidden;
            }
            else
            {
                this.NoData.Visibility = Visibility.Hidden;
                mffcc.Visibility = Visibility.Visible;
            }
        }

        ///
        /// Chart show feature
        /// 
        void BuildChart()
        {
            // No chart exists before the first form-factor change. The next refresh after that
            // event builds it.
            if (CurrentPieChart == null)
                return;

            // A null or empty table switches to the no-data view and leaves the previous series
            // untouched.
            if (Utils.IsNullOrEmpty(DataSource))
            {
                HideChart(true);
                return;
            }

            if (DataSource != null)
            {
                HideChart(false);

                // The main area is cleared first so each build holds exactly one fresh series.
                CurrentPieChart.PieChartMainArea.Clear();

                // The kind is taken from the descriptor string, not from Visualization, so a build
                // always matches what SetVisualization recorded. "Donut" gets the small hole and
                // any other non-pie style gets the larger with-total hole.
                if (SeriesDescriptors[0].SeriesStyle == "Pie")
                    CurrentPieChart.ChartKind = PieChartKind.Pie;
                else
                {
                    CurrentPieChart.ChartKind = PieChartKind.Donut;
                    CurrentPieChart.RelativeInnerCircleRadius = (SeriesDescriptors[0].SeriesStyle == "Donut") ? relativeRadiusWithoutTotal : relativeRadiusWithTotal;
                }

                PieSeries pieSeries = new PieSeries();

                // Labels need both the "Big" form factor and a schema with a point template.
                // Example: PercentageOnLegend has no point template, so no slice labels are drawn
                // even in "Big".
                pieSeries.ShowPointAnnotations =
                    SeriesDescriptors[0].ShowPointsAnnotation && annotationVisualizationSchema.PointsAnnotationTemplate != null;

                if (pieSeries.ShowPointAnnotations)
                {
                    string NumberFormatString = this.GetType().GetProperty("NumberFormat").GetValue(this, null).ToString();
                    DataTemplate template = annotationVisualizationSchema.PointsAnnotationTemplate;

                    DataPointAnnotation annotation = new DataPointAnnotation();
                    annotation.Template = template;
                    pieSeries.DataPointAnnotations.Add(annotation);
                }

                // The category name comes from X on every item. The series reads Value unless the
                // schema switches it to Percent below.
                pieSeries.YPath = "Value";
                CurrentPieChart.XPath = "X";

                IEnumerable ds = PrepareDataSource();

                // Slice sizes are unchanged by the switch because Percent is proportional to
                // Value. Only the bound number, and so what the point template displays, differs.
                if (annotationVisualizationSchema.ShowPercents)                
                    pieSeries.YPath = "Percent";                
                
                CurrentPieChart.PieChartMainArea.Add(pieSeries);

                // The data source is assigned after the series is added, so the chart binds the
                // new series to the prepared items.
                CurrentPieChart.DataSource = ds;
            }
        }

        /// <summary>
        /// One slice: X is the category label, Value the raw number and Percent the share of the
        /// grand total as a fraction.
        /// </summary>
        public class PieChartDataItem
        {
            public string X { get; set; }
            public double Value { get; set; }
            public double Percent { get; set; }
        }

        /// <summary>
        /// Two passes over DataSource: the first sums the values and the second builds one item per
        /// row with its share. Example: values 30 and 10 give a total of 40 and Percent values of
        /// 0.75 and 0.25.
        /// </summary>
        private IEnumerable<PieChartDataItem> PrepareDataSource()
        {
            // Create Extended Data Source from the Cubelet source to correctly connect the Data Points and the Legend with the Chart
            string[] dp = { "X", "Value", "Percent" };

            new DynamicType(dp, new[] { typeof(String), typeof(double), typeof(double) });

            GenericPropertyInfo xColumn = DataSource.GetColumnByName("X").PropertyInfo;
            GenericPropertyInfo valueColumn = DataSource.GetColumnByName("Value").PropertyInfo;

            Collection<PieChartDataItem> x = new Collection<PieChartDataItem>();

            // The total must be complete before any Percent can be computed, hence the separate
            // first loop.
            double total = 0;
            foreach (var entity in DataSource)
            {
                total += (double)valueColumn.GetValue(entity);
            }

            // Rows keep the table's order, which fixes the order of the slices and the legend
            // entries.
            foreach (var entity in DataSource)
            {
                PieChartDataItem o = new PieChartDataItem()
                {
                    X = (string)xColumn.GetValue(entity),
                    Value = (double)valueColumn.GetValue(entity),
                    Percent = total != 0 ? (double)valueColumn.GetValue(entity) / total : 0
                };

                x.Add(o);
            }

            // The view model's Total feeds the TotalValueTemplate binding drawn in the donut
            // centre.
            ViewModel.Total = total;

            return x;
        }

        protected override void SerializeProperties(System.Xml.XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("DisplayMode", DisplayMode.ToString());
            rootNode.SetAttribute("Visualization", Visualization.ToString());
            // The attribute named NumberFormat stores the percent-free NumberFormatWOP name.
            // DeserializeProperties reads it back under the same name.
            rootNode.SetAttribute("NumberFormat", this.NumberFormatWOP.ToString());
            rootNode.SetAttribute("ShowLegend", this.ShowLegend.ToString());
            rootNode.SetAttribute("AnnotationVisualization", this.AnnotationVisualization.ToString());
        }

        /// <summary>
        /// Each attribute is applied only when it parses, so an absent or unknown value leaves the
        /// current setting. DisplayMode is set first, which rebuilds the schema before the other
        /// properties trigger refreshes.
        /// </summary>
        protected override void DeserializeProperties(System.Xml.XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.DeserializeProperties(rootNode);
            SummaryChartDataDisplayMode ddm;
            if (Enum.TryParse<SummaryChartDataDisplayMode>
                (rootNode.GetAttribute("DisplayMode"), out ddm))
                DisplayMode = ddm;

            VisualizationKind v;
            if (Enum.TryParse<VisualizationKind>
                (rootNode.GetAttribute("Visualization"), out v))
                Visualization = v;

            string nf = rootNode.GetAttribute("NumberFormat");
            // A stored "Percent" format has no NumberFormatWithoutPercent member. It maps to
            // Abbreviated plus percentages on the slices, and the stored AnnotationVisualization
            // attribute is not read in this branch.
            if (nf == "Percent")
            {
                this.NumberFormatWOP = NumberFormatWithoutPercent.Abbreviated;
                this.AnnotationVisualization = AnnotationVisualizationKind.PercentageOnChart;                
            }
            else
            {
                NumberFormatWithoutPercent nfwp;
                if (Enum.TryParse<NumberFormatWithoutPercent>(rootNode.GetAttribute("NumberFormat"), out nfwp))
                    this.NumberFormatWOP = nfwp;

                AnnotationVisualizationKind avk;
                if (Enum.TryParse<AnnotationVisualizationKind>(rootNode.GetAttribute("AnnotationVisualization"), out avk))                
                    this.AnnotationVisualization = avk;                
            }

            bool sl;
            // Parsed with Boolean.TryParse, which accepts "True" or "False" in any letter case, so
            // the value written by SerializeProperties reads back.
            if (Boolean.TryParse(rootNode.GetAttribute("ShowLegend"), out sl))
                ShowLegend = sl;
        }

        
        /*                   Overriding the default Design to draw 'Total'                  */

        #region Donut with total Overriding
        private void ThisPieChart_CustomDrawing(object sender, EventArgs e)
        {
            var chart = sender as ChartBase;
            if (chart == null)
                return;

            // Cleared on every pass, so redraws replace the total box instead of stacking copies.
            chart.CustomDrawingCanvas.Children.Clear();

            // The chart raises this for every kind. Only DonutWithTotal draws a centre label, and
            // the others only clear the canvas.
            if (Visualization != VisualizationKind.DonutWithTotal)
                return;

            double X = chart.CustomDrawingCanvas.PieCenter.X;
            double Y = chart.CustomDrawingCanvas.PieCenter.Y;

            // R is the radius of the donut hole, because it uses the same fraction as
            // RelativeInnerCircleRadius for this kind.
            double R = chart.CustomDrawingCanvas.PieRadius * relativeRadiusWithTotal;
            // The box's corners lie on the hole's circle at plus and minus pi/8 from the
            // horizontal, giving a wide, flat rectangle. Example: PieRadius 100 gives R 60, a
            // width of about 110.9 and a height of about 45.9.
            double alpha = 2 * Math.PI / 8;
            double width = 2 * R * Math.Cos(alpha / 2);
            double height = 2 * R * Math.Sin(alpha / 2);

            // Offsets by half the size so the box is centred on PieCenter.
            double left = X - width / 2;
            double top = Y - height / 2;

            Grid totalGrid = new System.Windows.Controls.Grid()
            {
                Width = width,
                Height = height
            };

            totalGrid.SetValue(Canvas.LeftProperty, left);
            totalGrid.SetValue(Canvas.TopProperty, top);

            // The grid is added even when no template exists, so the cleared canvas still holds an
            // empty box.
            chart.CustomDrawingCanvas.Children.Add(totalGrid);

            var totalDataTemplate = annotationVisualizationSchema.TotalAnnotationTemplate;
            if (totalDataTemplate == null)
                return;

            FrameworkElement total = totalDataTemplate.LoadContent() as FrameworkElement;            
            // The template binds to Total, so the view model must already hold the value set by
            // PrepareDataSource. Centring inside the fixed-size grid keeps the text in the middle
            // of the hole.
            total.DataContext = ViewModel;
            total.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            total.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            totalGrid.Children.Add(total);
        }

        #endregion

        #region Schema Addition for Wizard

        /// <summary>
        /// Built by PopulateGESchema. Index 0 is the only descriptor and is read by the refresh,
        /// build and form-factor code.
        /// </summary>
        public Collection<SeriesDescriptor> SeriesDescriptors { get; set; }

        /// <summary>
        /// The view model starts from the element's current title, language and formats. Later
        /// changes reach it through the property callbacks and OnLanguageChanged.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            ViewModel = new PieChartViewModel()
            {
                Title = this.Title,
                SubTitle = this.SubTitle,
                Language = this.Language,
                NumberFormat = NumberFormat,
                NumberFormatForTotal = NumberFormatForTotal
            };

            return ViewModel;
        }
        #endregion

        protected override void OnLanguageChanged()
        {
             // The view model may not exist yet, and the language is then taken from the element
             // when CreateViewModel runs.
             if (ViewModel != null)
                ViewModel.Language = Language;
            
            if (this.RuntimeMode == Velrania.Runtime.RuntimeMode.Running)
                Refresh();
        }



        #region edit in task pane
        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            // At the time of the call, this new selection has not yet been
            // reflected in item.Input (will be after we return), so ConnectToDataProvider
            // will have an obsolete selection.
            // Therefore we just Connect again if we touch this item.

            ConnectToDataProvider();
        }

        protected override void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
        }

        /// <summary>
        /// The descriptor is stored before reconnecting, so the input definition is built from the
        /// new selection and not the previous one.
        /// </summary>
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            item.Input = descriptor;
            ConnectToDataProvider();
        }
        #endregion
    }
}
