/*
 * Draws two bars per category, a thick main bar and a thin comparison bar, from two summary tables
 * supplied by the data provider. Changing DisplayMode rebuilds the schema in PopulateGESchema and
 * then redefines the two inputs in ConnectToDataProvider, either by columns or grouped by the
 * category field. Evaluate turns input changes into Refresh calls, and Refresh queues a single
 * DoRefresh on the dispatcher. DoRefresh styles the descriptors, shows or hides the chart and
 * calls BuildChart, which pairs the two tables row by row into X/Value/ComparisonValue objects,
 * loads bar templates, sorts the rows and binds them to the chart of the current form factor.
 * Settings round-trip as XML attributes in SerializeProperties and DeserializeProperties.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml;
    using ComponentArt.Win.DataVisualization.Charting;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    /// <summary>
    /// A chart showing bars, both main and comparison on the same baseline on a category axis.
    /// </summary>
    public sealed partial class ComparisonTotalsChart : TotalsChartBase
    {
        /// <summary>
        /// Defaults to ByColumns. A change goes through OnDisplayModeChanged, which rebuilds the
        /// schema and redefines both inputs, because the shape of the summaries depends on this
        /// mode.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register(
            "DisplayMode",
            typeof(SummaryChartDataDisplayMode),
            typeof(ComparisonTotalsChart),
            new PropertyMetadata(SummaryChartDataDisplayMode.ByColumns, OnDisplayModeChanged));

        /// <summary>
        /// Defaults to false. A change only triggers a Refresh, because SetVisualization copies the
        /// value into the comparison descriptor on every pass.
        /// </summary>
        public static readonly DependencyProperty ReuseColorsOnComparisonSeriesProperty =
            DependencyProperty.Register(
            "ReuseColorsOnComparisonSeries",
            typeof(bool),
            typeof(ComparisonTotalsChart),
            new PropertyMetadata(false, OnReuseColorsOnComparisonSeriesChanged));

        /// <summary>
        /// These ids are shared by schema items and series descriptors. Each descriptor's
        /// SeriesSchemaItemId uses the same string as the Id of its schema item, which links the
        /// two.
        /// </summary>
        public static string XCoordinateId = "XCoordinate";
        public static string MainSeriesId = "MainSeries";
        public static string CompSeriesId = "CompSeries";

        /// <summary>
        /// Within this class these two fields are written only by DeserializeProperties and read
        /// only by SerializeProperties, so they carry saved values through a save and load.
        /// </summary>
        private SeriesKind SeriesKind;
        private SeriesKind ComparisonSeriesKind;
        /// <summary>
        /// Guards the one-time construction in PopulateGESchema. Later calls reuse the same
        /// descriptor and item instances and only rearrange them, so state already set on them is
        /// kept.
        /// </summary>
        private bool schemaObjectsBuilt;
        private SeriesDescriptor mainSeriesDescriptor;
        private SeriesDescriptor compSeriesDescriptor;
        private DashboardElementSchemaItem xCoordinateItem;
        private DashboardElementSchemaItem mainSeriesItem;
        private DashboardElementSchemaItem compSeriesItem;
        /// <summary>
        /// Becomes true the first time both inputs are defined and never goes back to false.
        /// HideChart reads it so the no-data panel appears only once data has been available at
        /// least once.
        /// </summary>
        private bool inputEverDefined = false;
        /// <summary>
        /// True from the moment Refresh queues DoRefresh until DoRefresh starts running. Any number
        /// of Refresh calls in between collapse into one pass.
        /// </summary>
        private bool refreshScheduled = false;
        /// <summary>
        /// Holds the form factor most recently reported by MyMFFCC. BuildChart reads its Name to
        /// choose between horizontal and vertical bar templates.
        /// </summary>
        private ComponentArt.Win.DataVisualization.Common.FormFactor FormFactor;

        private ComponentArt.Win.DataVisualization.Data.GenericTable mainDataSource;

        public ComparisonTotalsChart()
        {
            // Loads the XAML. Through Connect this assigns NoData, MyMFFCC, Big and Chart01 and
            // subscribes MFFCC_FormFactorChanged, so form factor events can reach this class after
            // construction.
            this.InitializeComponent();
        }

        [UIPropertyAttribute("Data Structure")]
        public SummaryChartDataDisplayMode DisplayMode
        {
            get { return (SummaryChartDataDisplayMode)this.GetValue(DisplayModeProperty); }
            set { this.SetValue(DisplayModeProperty, value); }
        }

        private static void OnDisplayModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTotalsChart c = (ComparisonTotalsChart)o;
            if (c.IsDisposed)
            {
                return;
            }

            // The schema is rebuilt before reconnecting, so the series items already carry the
            // SharesTableWithLeadingItem value of the new mode when their summaries are defined.
            c.PopulateGESchema();
            // Reconnecting is skipped while the provider is deserializing. DeserializeProperties
            // sets DisplayMode during a load, and that set lands here.
            if (c.DataProvider != null && !c.DataProvider.Deserializing)
            {
                c.ConnectToDataProvider();
            }

            // We may have skipped Refresh() when the chart is in the editor, 
            // but in the editor we need to Refresh to keep consistency between
            // annotation style (depends on display mode) and chart.
            if (c.RuntimeMode == Runtime.RuntimeMode.DesignSurfaceView)
            {
                c.Refresh();
            }
        }

        public bool ReuseColorsOnComparisonSeries
        {
            get { return (bool)this.GetValue(ReuseColorsOnComparisonSeriesProperty); }
            set { this.SetValue(ReuseColorsOnComparisonSeriesProperty, value); }
        }

        private static void OnReuseColorsOnComparisonSeriesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTotalsChart c = (ComparisonTotalsChart)o;
            if (c.IsDisposed)
            {
                return;
            }

            // A Refresh is enough here, because no schema or input depends on this setting.
            c.Refresh();
        }

        // Schematization

        public override void PopulateGESchema()
        {
            // Without a provider nothing is built and schemaObjectsBuilt stays false, so the next
            // call that has a provider performs the one-time construction.
            if (this.IsDisposed || this.DataProvider == null)
            {
                return;
            }

            if (!schemaObjectsBuilt)
            {
                #region One-time construction

                // Both descriptors start with the plain "Bar" style. SetVisualization replaces
                // these styles with BarThickRight and BarThinLeft on every refresh.
                this.mainSeriesDescriptor = new SeriesDescriptor() { SeriesSchemaItemId = ComparisonTotalsChart.MainSeriesId, SeriesStyle = "Bar" };
                this.compSeriesDescriptor = new SeriesDescriptor() { SeriesSchemaItemId = ComparisonTotalsChart.CompSeriesId, SeriesStyle = "Bar" };

                // The category item is used only in ByRows mode. Its first field name becomes the
                // grouping field of both series summaries in ConnectToDataProvider.
                this.xCoordinateItem = new DashboardElementSchemaItem()
                {
                    Id = ComparisonTotalsChart.XCoordinateId,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.StringField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    Input = this.SimulatedDataManager.SimulatedCategoryTableRegion,
                    AvailableAggregationRules = AggregationKind.None,
                    Description = "Category Column"
                };

                // Both series items default to SUM aggregation. They differ only in their id,
                // description and the simulated table given as Input.
                this.mainSeriesItem = new DashboardElementSchemaItem()
                {
                    Id = ComparisonTotalsChart.MainSeriesId,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    Input = this.SimulatedDataManager.SimulatedCategoryTableSalesComposite,
                    AvailableAggregationRules = AggregationKind.None,
                    AggregationRule = AggregationKind.Sum,
                    Description = "Main Series"
                };

                this.compSeriesItem = new DashboardElementSchemaItem()
                {
                    Id = ComparisonTotalsChart.CompSeriesId,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    Input = this.SimulatedDataManager.SimulatedCategoryTableTargetsComposite,
                    AvailableAggregationRules = AggregationKind.None,
                    AggregationRule = AggregationKind.Sum,
                    Description = "Comparison Series"
                };

                this.schemaObjectsBuilt = true;

                #endregion
            }

            // Set value series descriptors.
            this.SeriesDescriptors = new Collection<SeriesDescriptor>();
            // The order matters: SetVisualization addresses index 0 as the main series and index 1
            // as the comparison series. Creating a new collection on each call keeps the
            // descriptors from being added twice.
            this.SeriesDescriptors.Add(this.mainSeriesDescriptor);
            this.SeriesDescriptors.Add(this.compSeriesDescriptor);

            // Rebuild GE schema.
            this.Schema.Items.Clear();

            // If series come from different columns in the original data we need to collapse the schema to one table.

            if (this.DisplayMode == SummaryChartDataDisplayMode.ByRows)
            {
                // One X column for the whole table.
                this.Schema.Add(this.xCoordinateItem);

                // And both series share the single column.
                this.mainSeriesItem.SharesTableWithLeadingItem = true;
                this.compSeriesItem.SharesTableWithLeadingItem = true;
            }
            else
            {
                // There is no X column, so the main series item must not be shared.
                this.mainSeriesItem.SharesTableWithLeadingItem = false;
                this.compSeriesItem.SharesTableWithLeadingItem = false;
            }

            // The series items always follow the optional X item. The schema order is therefore X,
            // main, comparison in ByRows mode, and main, comparison in ByColumns mode.
            this.Schema.Add(this.mainSeriesItem);
            this.Schema.Add(compSeriesItem);
        }

        /// <summary>
        /// Any change to a single item reconnects both inputs, since both depend on the display
        /// mode and, in ByRows, on the same X field.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            this.ConnectToDataProvider();
        }

        public override void ConnectToDataProvider()
        {
            // In ByColumns mode each series is summarized on its own with no X field. In ByRows
            // mode both are grouped by the X item's first field name.
            if (this.DisplayMode == SummaryChartDataDisplayMode.ByColumns)
            {
                DefineInputProperty("MainDataSource", mainSeriesItem.SummaryByColumnsVE());
                DefineInputProperty("CompDataSource", compSeriesItem.SummaryByColumnsVE());
            }
            else
            {
                // Grouping both series by the same field gives them the same categories.
                // CombineDataSources relies on this when it pairs the rows by position.
                DefineInputProperty("MainDataSource", mainSeriesItem.SummaryByRowsVE(this.xCoordinateItem.FieldNames[0]));
                DefineInputProperty("CompDataSource", compSeriesItem.SummaryByRowsVE(this.xCoordinateItem.FieldNames[0]));
            }
        }

        public void Evaluate()
        {
            // Drawing needs both inputs. While only one is defined, the chart is refreshed only
            // when an input has actually changed.
            if (this.IsInputDefined("MainDataSource") && this.IsInputDefined("CompDataSource"))
            {
                this.inputEverDefined = true;
                this.Refresh();
            }
            else if ((this.IsInputChangedSinceLastEvaluation("MainDataSource") || this.IsInputChangedSinceLastEvaluation("CompDataSource")))
            {
                // Clearing MainDataSource alone is enough, because DoRefresh hides the chart when
                // either table is null or empty. If neither input changed, no refresh is queued.
                this.MainDataSource = null;
                this.Refresh();
            }
        }

        /// <summary>
        /// Returns the chart of the current form factor. MFFCC_FormFactorChanged replaces this
        /// chart whenever the layout switches.
        /// </summary>
        public override ComponentArt.Win.DataVisualization.Charting.ChartBase GetChart()
        {
            return this.CurrentXYChart;
        }

        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed)
            {
                return;
            }

            // The cast assumes that MyMFFCC raises this event with FormFactorChangedEventArgs.
            this.FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;
            this.CurrentXYChart = this.FormFactor.Content as XYChart;
            if (this.CurrentXYChart != null)
            {
                // The X axis is reversed on each chart as it becomes current. The refresh that
                // follows then rebuilds its series and data from scratch.
                this.CurrentXYChart.XAxis.Reversed = true;

                // A refresh is queued only when the new content is an XYChart. Otherwise
                // CurrentXYChart is null and DoRefresh skips all drawing.
                this.Refresh();
            }
        }

        public override void Refresh()
        {
            if (this.refreshScheduled)
            {
                // Avoid re-queueing
                return;
            }

            this.refreshScheduled = true;
            // DoRefresh runs later from the dispatcher queue, not inside this call. Callers
            // therefore return before the chart is redrawn.
            ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(new ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.QueuedMethod(DoRefresh));
        }

        public GenericTable MainDataSource
        {
            get
            {
                return this.mainDataSource;
            }
            set
            {
                this.mainDataSource = value;
                // The longest X annotation is computed only for a non-null table. The null that
                // Evaluate assigns skips this step.
                if (this.mainDataSource != null)
                {
                    this.FindTheLongestXAnnotation(this.mainDataSource);
                }
            }
        }

        /// <summary>
        /// Unlike MainDataSource, this setter has no side effect.
        /// </summary>
        public ComponentArt.Win.DataVisualization.Data.GenericTable CompDataSource { get; set; }

        private void DoRefresh()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // The flag is cleared before the work starts, so a Refresh requested during BuildChart
            // queues another pass instead of being dropped.
            this.refreshScheduled = false;

            // Descriptor styles are applied on every pass, even when the chart is then hidden.
            this.SetVisualization();

            if (this.CurrentXYChart != null)
            {
                this.SetXAnnotationStyle();

                this.FindName("MyMFFCC");
                // Both tables must be non-null and non-empty for the chart to show. Otherwise
                // HideChart decides between the no-data panel and a blank area.
                if (!Velrania.Runtime.Utils.IsNullOrEmpty(this.MainDataSource) && !Velrania.Runtime.Utils.IsNullOrEmpty(this.CompDataSource))
                {
                    HideChart(false);

                    this.BuildChart(this.MainDataSource, this.CompDataSource);
                }
                else
                {
                    HideChart(true);
                }
            }
        }

        private void HideChart(bool toHide)
        {
            FrameworkElement mffcc = this.FindName("MyMFFCC") as FrameworkElement;
            if (toHide)
            {
                // In the editor, hiding does nothing at all, so both the chart and NoData keep
                // their current visibility.
                if (this.RuntimeMode == Runtime.RuntimeMode.DesignSurfaceView)
                {
                    // Keep the chart visible in editor because it contains commit buttons.
                    return;
                }

                // For example, a chart whose two inputs were never both defined collapses both
                // elements and stays blank. Once data was shown and then cleared, NoData becomes
                // visible.
                this.NoData.Visibility = this.inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                mffcc.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.NoData.Visibility = Visibility.Collapsed;
                mffcc.Visibility = Visibility.Visible;
            }
        }

        private void SetVisualization()
        {
            // This relies on PopulateGESchema having filled SeriesDescriptors with the main
            // descriptor at index 0 and the comparison descriptor at index 1.
            this.SeriesDescriptors[0].CompositionKind = ComponentArt.Win.DataVisualization.Charting.CompositionKind.SeriesToSeries;
            this.SeriesDescriptors[1].CompositionKind = ComponentArt.Win.DataVisualization.Charting.CompositionKind.SeriesToSeries;
            this.SeriesDescriptors[1].ReuseMainSeriesColors = this.ReuseColorsOnComparisonSeries;
            
            // As fractions of the category slot, the main bar spans 0.2 to 1.0 and the comparison
            // bar spans 0.05 to 0.22, so the two overlap by 0.02.
            this.SeriesDescriptors[0].SeriesStyle = "BarThickRight";
            this.SeriesDescriptors[0].BarRelativeBegin = 0.2;
            this.SeriesDescriptors[0].BarRelativeEnd = 1.0;
            this.SeriesDescriptors[1].SeriesStyle = "BarThinLeft";
            this.SeriesDescriptors[1].BarRelativeBegin = 0.05;
            this.SeriesDescriptors[1].BarRelativeEnd = 0.22;
        }

        private void BuildChart(GenericTable mainDataSource, GenericTable compDataSource)
        {
            // This is a reference comparison with the shared Empty instance. The chart is cleared
            // here, while a null from CombineDataSources leaves the previous drawing in place.
            if (mainDataSource == GenericTable.Empty || compDataSource == GenericTable.Empty)
            {
                // One table hasn't provided data yet - just clear the chart.
                this.CurrentXYChart.XYChartMainArea.Clear();
                return;
            }

            // Copy X and Value columns from data source tables into single data object, using
            // dynamic type to create an object that will have all required properties rather 
            // than creating some class just for this purpose.

            Collection<object> dataSource = CombineDataSources(mainDataSource, compDataSource);
            // Null means the row counts differ. Returning before Clear keeps whatever the chart
            // showed last.
            if (dataSource == null)
            {
                return;
            }
            
            this.CurrentXYChart.XYChartMainArea.Clear();

            // Chart points connect chart element to its data fields by association with properties. 
            // For example, bar element has Value property, and data object is expected to have a 
            // Value property as well. We have to create each row object having such properties. We 
            // use dynamic type to create such object.
            this.CurrentXYChart.XPath = "X";

            // The "Big" form factor uses horizontal annotated bars, with a percent variant when
            // ShowPercentageTotals is set. Every other form factor uses "Bar".
            bool horizontal = this.FormFactor.Name == "Big";
            if (horizontal)
            {
                barTemplateName = "HorizontalAnnotatedBar";
                if (this.ShowPercentageTotals)
                {
                    this.barTemplateName = "HorizontalAnnotatedBarWithPercent";
                }
            }
            else
            {
                this.barTemplateName = "Bar";
            }

            // We simply use templates that have been already built for similar charts rather than creating the bars from scratch.
            dynamic templateMainBar = (TimeChartBase.SeriesTemplates[this.BarTemplateName] as DataTemplate).LoadContent();
            dynamic templateCompBar = (TimeChartBase.SeriesTemplates["Bar"] as DataTemplate).LoadContent();

            templateMainBar.Label = "Value";
            // These YPath values match the property names created in CombineDataSources, which
            // binds each bar to its column.
            templateMainBar.YPath = "Value";
            templateMainBar.ColorPath = "Color";

            templateCompBar.Label = "Comparison Value";
            templateCompBar.YPath = "ComparisonValue";
            templateCompBar.ColorPath = "Color";

            // UsesRectangleTemplate is false only for HorizontalAnnotatedBar. It is true for the
            // percent variant and for "Bar".
            if (templateMainBar is BarSeries)
            {
                ((BarSeries)templateMainBar).UsesRectangleTemplate = this.BarTemplateName != "HorizontalAnnotatedBar";
            }

            // The template bars take their extents from the ChartSeriesConstant thick and thin
            // values.
            templateMainBar.BarRelativeBegin = ChartSeriesConstant.ThickBarStart;
            templateMainBar.BarRelativeEnd = ChartSeriesConstant.ThickBarEnd;
            templateCompBar.BarRelativeBegin = ChartSeriesConstant.ThinBarStart;
            templateCompBar.BarRelativeEnd = ChartSeriesConstant.ThinBarEnd;

            templateMainBar.PopupValueFormat = this.NumberFormat;
            templateCompBar.PopupValueFormat = this.NumberFormat;

            // Bar with smaller, lighter and narrower bar.
            this.CurrentXYChart.XYChartMainArea.Add(templateMainBar);
            this.CurrentXYChart.XYChartMainArea.Add(templateCompBar);

            IEnumerable sortedCollection;
            // A numeric sorter computes its order from Value. Otherwise the rows are sorted by the
            // X field.
            if (Sorter.IsNumeric)
            {
                Sorter.ComputeNumericOrder(dataSource, "Value");
            }
            else
            {
                Sorter.FieldName = "X";
            }

            // We are dealing with a composite x field and primary breakdown table
            // this table does not have data values for the secondary x values, this is 
            // meant to show the main series bar chart from the primary perspective.
            IEnumerable reformattedCollection = ReformatDataSource(dataSource, true);
            // Sorting runs on the reformatted rows, and that sorted result is what the chart binds
            // to.
            sortedCollection = Sorter.Sort(reformattedCollection);

            this.CurrentXYChart.DataSource = sortedCollection;

            foreach (Axis axis in this.CurrentXYChart.Axes)
            {
                // Applied to every axis after the data is bound: UseReferenceValue is on exactly
                // when AdjustYRangeToValues is off.
                axis.UseReferenceValue = !this.AdjustYRangeToValues;
            }
        }

        /// <summary>
        /// Rows are paired by position, not by X. The comparison table's X is never read. For
        /// example, main rows (A,10),(B,20) and comparison rows (A,8),(B,25) give {A,10,8} and
        /// {B,20,25}, while a third comparison row gives null.
        /// </summary>
        private Collection<object> CombineDataSources(GenericTable mainDataSource, GenericTable compDataSource)
        {
            Collection<object> combDataSource = new Collection<object>();
            string[] memberNames = new string[] { "X", "Value", "ComparisonValue" };
            // The explicit casts require X values to be strings and Value values to be boxed
            // doubles. Any other boxed type throws InvalidCastException.
            DynamicType type = new DynamicType(memberNames, new Type[] { typeof(string), typeof(double), typeof(double) });

            // The data source tables are assumed to be the same
            GenericTableColumn xCol = mainDataSource.GetColumnByName("X");
            GenericTableColumn valueCol = mainDataSource.GetColumnByName("Value");
            GenericTableColumn compValueCol = compDataSource.GetColumnByName("Value");
            IEnumerator compRowEnumerator = compDataSource.GetEnumerator();

            dynamic compSDitem;

            foreach (object row in mainDataSource)
            {
                compSDitem = type.CreateInstance();

                compSDitem.X = (string)xCol.GetValue(row);

                compSDitem.Value = (double)valueCol.GetValue(row);

                if (!compRowEnumerator.MoveNext())
                {
                    // series have to have the same number of elements - check it here or suffer a cruel exception later
                    return null;
                }

                compSDitem.ComparisonValue = (double)compValueCol.GetValue(compRowEnumerator.Current);
                combDataSource.Add(compSDitem);
            }

            // Extra comparison rows also give null, so both tables must have exactly the same
            // length.
            if (compRowEnumerator.MoveNext())
            {
                return null;
            }

            return combDataSource;
        }

        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (this.IsDisposed)
            {
                return;
            }

            base.SerializeProperties(rootNode);
            // The attribute names written here match the names DeserializeProperties reads.
            rootNode.SetAttribute("DisplayMode", this.DisplayMode.ToString());
            rootNode.SetAttribute("SeriesKind", this.SeriesKind.ToString());
            rootNode.SetAttribute("ComparisonSeriesKind", this.ComparisonSeriesKind.ToString());
            rootNode.SetAttribute("NumberFormat", this.NumberFormat.ToString());
            rootNode.SetAttribute("AdjustYRangeToValues", this.AdjustYRangeToValues.ToString());
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (this.IsDisposed)
            {
                return;
            }

            base.DeserializeProperties(rootNode);

            SummaryChartDataDisplayMode displayModeValue;
            // A missing or unparsable attribute fails TryParse and leaves the current value
            // unchanged.
            if (Enum.TryParse<SummaryChartDataDisplayMode>(rootNode.GetAttribute("DisplayMode"), out displayModeValue))
            {
                // Setting a different value raises OnDisplayModeChanged, which rebuilds the schema
                // but skips reconnecting while the provider is deserializing.
                this.DisplayMode = displayModeValue;
            }

            SeriesKind seriesKindValue;
            if (Enum.TryParse<SeriesKind>(rootNode.GetAttribute("SeriesKind"), out seriesKindValue))
            {
                this.SeriesKind = seriesKindValue;
            }
            if (Enum.TryParse<SeriesKind>(rootNode.GetAttribute("ComparisonSeriesKind"), out seriesKindValue))
            {
                this.ComparisonSeriesKind = seriesKindValue;
            }

            NumberFormat numberFormatValue;
            if (Enum.TryParse<NumberFormat>(rootNode.GetAttribute("NumberFormat"), out numberFormatValue))
            {
                this.NumberFormat = numberFormatValue;
            }

            bool boolValue;
            if (Boolean.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out boolValue))
            {
                this.AdjustYRangeToValues = boolValue;
            }
        }
    }
}
