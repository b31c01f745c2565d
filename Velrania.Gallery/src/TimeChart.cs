/*
 * Plots time-series data in whichever XYChart the active form factor holds, and keeps the schema
 * inputs, legend and saved settings in step with it. ConnectToDataProvider defines the DataSource
 * and TimeUnit inputs. Evaluate reacts to input changes by calling Refresh, which queues a single
 * DoRefresh on the dispatcher. DoRefresh runs CreateSeries, which hides the chart when there is no
 * data and otherwise rebuilds or rebinds the series. A form-factor switch replaces CurrentXYChart,
 * reconnects the inputs and refreshes. The flags needsSeriesRebuilding, needLegendRefresh,
 * refreshScheduled and refreshLegendScheduled link these steps across dispatcher turns.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using ComponentArt.Win.DataVisualization.Charting;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Parts;
    using Velrania.Runtime;
    using Velrania.ComputationParts.Velrania;
    using Velrania.ComputationParts.Velrania.ComputingPart;
    using System.Xml;
    using System.Windows.Markup;

    /// <summary>
    /// Represents the Chart Time Series element
    /// </summary>
    /// <example>
    /// Usage from XAML:
    /// <code>
    /// <Velrania:TimeChart ... />
    /// </code>
    /// </example>
    public sealed partial class TimeChart : TimeChartBase, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// SetVisualization maps each value to a SeriesKind and CompositionKind pair. The values
        /// are saved by name, so renaming one means a stored setting no longer parses and the
        /// current value is kept instead.
        /// </summary>
        public enum VisualizationKind
        {
            BarsStacked,

            BarsSideBySide,

            /// <summary>
            /// Bars stacked with CompositionKind.Stacked100.
            /// </summary>
            BarsStacked100,

            /// <summary>
            /// Lines, drawn with SideBySide composition.
            /// </summary>
            Line,

            AreaStacked,

            /// <summary>
            /// Stepped areas (SeriesKind.AreaStep), stacked.
            /// </summary>
            StepAreaStacked
        }

        /// <summary>
        /// The XYChart inside the current form factor. It stays null until the first
        /// FormFactorChanged, and until then GetChart returns null and CreateSeries does nothing.
        /// </summary>
        private XYChart CurrentXYChart;
        /// <summary>
        /// PopulateGESchema clears Schema.Items, so these keep the last known items. That lets a
        /// switch between static and dynamic series reuse earlier inputs.
        /// </summary>
        private DashboardElementSchemaItem mainSeriesItem;
        private DashboardElementSchemaItem valueFieldItem;
        private DashboardElementSchemaItem seriesFieldItem;

        public TimeChart()
        {
            InitializeComponent();
            this.SizeChanged += TimeChart_SizeChanged;
            this.Loaded += ChartLoaded;
            // These match the BarsStacked default of VisualizationProperty, because the change
            // callback does not run for a default value.
            SeriesKind = SeriesKind.Bar;
            CompositionKind = CompositionKind.Stacked;
        }

        /// <summary>
        /// If a form factor is already known when the control loads, the legend is laid out for the
        /// current size, and needLegendRefresh is cleared so the next DoRefresh does not queue a
        /// second legend pass.
        /// </summary>
        private void ChartLoaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (FormFactor != null)
            {
                ChartHelper.HandleLegend(ShowLegend,
                        FormFactor,
                        new Size(this.ActualWidth,
                                 this.ActualHeight));
                needLegendRefresh = false;
            }
        }

        private void TimeChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            // Every resize asks for a refresh. Refresh returns at once while DataSource or
            // TimeUnit is undefined.
            Refresh();
        }

        /// <summary>
        /// Identifies the Visualization dependency property
        /// </summary>
        /// <value>
        /// <para>Dependency property identifier.</para>
        /// </value>
        /// <remarks>
        /// <para>
        /// Use the form <c>TimeChart.VisualizationProperty</c>
        /// when referencing this property in XAML markup.
        /// </para>
        /// </remarks>
        /// <seealso cref="Visualization"/>
        /// <seealso cref="VisualizationKind"/>
        public static readonly DependencyProperty VisualizationProperty =
            DependencyProperty.Register("Visualization",
                typeof(VisualizationKind),
                typeof(TimeChart),
                new PropertyMetadata(VisualizationKind.BarsStacked, OnVisualizationChanged));

        [UIPropertyAttribute("Series Visualization")]
        public TimeChart.VisualizationKind Visualization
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

        private static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var p = (TimeChart)o;

            if (p.IsDisposed)
            {
                return;
            }

            // A new visualization changes the series kind, so the series must be rebuilt and not
            // just rebound.
            p.SetVisualization();
        }

        /// <summary>
        /// Identifies the ShowLegend dependency property
        /// </summary>
        /// <value>
        /// <para>Dependency property identifier.</para>
        /// </value>
        /// <remarks>
        /// <para>
        /// Use the form <c>TimeChart.ShowLegendProperty</c>
        /// when referencing this property in XAML markup.
        /// </para>
        /// </remarks>
        /// <seealso cref="ShowLegend"/>
        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register("ShowLegend",
                typeof(bool),
                typeof(TimeChart),
                new PropertyMetadata(false, OnShowLegendChanged));

        /// <summary>
        /// Gets or sets whether the legend is shown.
        /// </summary>
        [UIPropertyAttribute("Show Legend")]
        public bool ShowLegend
        {
            get { return (bool)GetValue(ShowLegendProperty); }

            set { SetValue(ShowLegendProperty, value); }
        }

        private static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var p = (TimeChart)o;

            if (p.IsDisposed)
            {
                return;
            }

            // Showing or hiding the legend only needs a legend layout pass, not a series rebuild.
            p.RefreshLegend();
        }

        /// <summary>
        /// CreateCompositeSeries reads these two values. Setting them directly has no visible
        /// effect until the series are rebuilt.
        /// </summary>
        public SeriesKind SeriesKind { get; set; }
        public CompositionKind CompositionKind { get; set; }

        /// <summary>
        /// Maps Visualization to the two settings, for example Line gives SeriesKind.Line with
        /// SideBySide. Existing series keep their old kind, so needsSeriesRebuilding is set before
        /// the refresh. A value outside the switch leaves both settings as they were but still
        /// forces a rebuild.
        /// </summary>
        private void SetVisualization()
        {
            switch (Visualization)
            {
                case VisualizationKind.BarsStacked:
                    SeriesKind = SeriesKind.Bar;
                    CompositionKind = CompositionKind.Stacked;
                    break;

                case VisualizationKind.BarsSideBySide:
                    SeriesKind = SeriesKind.Bar;
                    CompositionKind = CompositionKind.SideBySide;
                    break;

                case VisualizationKind.BarsStacked100:
                    SeriesKind = SeriesKind.Bar;
                    CompositionKind = CompositionKind.Stacked100;
                    break;
                case VisualizationKind.Line:
                    SeriesKind = SeriesKind.Line;
                    CompositionKind = CompositionKind.SideBySide;
                    break;
                case VisualizationKind.AreaStacked:
                    SeriesKind = SeriesKind.Area;
                    CompositionKind = CompositionKind.Stacked;
                    break;
                case VisualizationKind.StepAreaStacked:
                    SeriesKind = SeriesKind.AreaStep;
                    CompositionKind = CompositionKind.Stacked;
                    break;
            }

            needsSeriesRebuilding = true;
            Refresh();
        }

        public override ChartBase GetChart()
        {
            // Copies the element's TimeContext onto the chart on every call. CreateSeries then
            // sets GlobalTimeContext on the same chart.
            if (CurrentXYChart != null)
            {
                CurrentXYChart.TimeContext = this.TimeContext;
            }

            return CurrentXYChart;
        }

        /// <summary>
        /// Called when the content changes in the multiformfactor control
        /// Finds the chart in the new factor and sets the members in the
        /// template to that object
        /// </summary>
        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            // The previous chart is kept so its series can be cleared once the new one is in
            // place.
            XYChart OldXYChart = CurrentXYChart;

            // FormFactor is also what the legend handling works on.
            FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;
            // Takes the first XYChart under the new form factor's content. In the Big form factor
            // that is ThisXYChart, which sits beside the two legends.
            CurrentXYChart = Velrania.Runtime.Utils.GetFirstDescendantOfType(FormFactor.Content as DependencyObject, typeof(XYChart)) as XYChart;
            // A new form factor needs its own legend layout, which the next DoRefresh queues.
            needLegendRefresh = true;

            CurrentXYChart.Language = XmlLanguage.GetLanguage(Language);

            // Clears the old chart so only the visible chart holds series. This is skipped on the
            // first switch and when the same chart comes back.
            if (OldXYChart != CurrentXYChart && OldXYChart != null)
            {
                OldXYChart.XYChartMainArea.Clear();
            }

            // The inputs are defined again before the refresh, so the new chart is filled from
            // current expressions.
            ConnectToDataProvider();
            Refresh();
        }

        bool needLegendRefresh;
        FormFactor FormFactor;
        bool refreshLegendScheduled = false;
        /// <summary>
        /// Merges repeated calls: the flag stays set until the queued DoRefreshLegend runs, so any
        /// number of calls before then leads to one legend pass.
        /// </summary>
        public void RefreshLegend()
        {
            if (!refreshLegendScheduled)
            {
                refreshLegendScheduled = true;
                DispatcherQueue.Current.QueueMethod(this.DoRefreshLegend);
            }
        }

        private void DoRefreshLegend()
        {
            if (IsDisposed)
            {
                return;
            }

            // Cleared before the work so a later RefreshLegend call can queue another pass.
            refreshLegendScheduled = false;
            if (FormFactor != null)
            {
                ChartHelper.HandleLegend(ShowLegend,
                        FormFactor,
                        new Size(this.ActualWidth,
                                 this.ActualHeight));
                needLegendRefresh = false;
            }
        }

        bool refreshScheduled = false;
        public override void Refresh()
        {
            // Nothing is queued until both inputs exist. This leaves the current content as it is.
            if (!IsInputDefined("DataSource") || !IsInputDefined("TimeUnit"))
            {
                return;
            }

            if (!refreshScheduled)
            {
                // At edit time every queued refresh rebuilds the series, because shape, columns
                // and kind can change freely while editing.
                if (RuntimeMode == RuntimeMode.DesignSurfaceView)
                {
                    needsSeriesRebuilding = true;
                }

                // Works like RefreshLegend: only one DoRefresh is pending at a time.
                refreshScheduled = true;
                DispatcherQueue.Current.QueueMethod(this.DoRefresh);
            }
        }

        public override void ConnectToDataProvider()
        {
            // In dynamic-series mode the ValueField item describes the data, otherwise MainSeries
            // does.
            var itemValueOrMainSeries = HasDynamicSeries ? Schema["ValueField"] : Schema["MainSeries"];
            // A fixed ChartUnit becomes a constant. With Auto, the global time unit is used if
            // the item uses date coordinates, otherwise the unit is derived from the item's
            // filtered table.
            ValueExpression VEtimeUnit = ChartUnit == ChartTimeUnit.Auto ?
                (itemValueOrMainSeries.UsesDateCoordinate ? SpecialExpression.GlobalTimeUnit() : Functions.TimeUnitFromTable.Expression(itemValueOrMainSeries.FilteredTableVE(false)))
                : ValueExpression.FromValue(ChartUnit);

            // The global time range is used when the item relies on the default time navigation
            // filter, otherwise the range is derived from the filtered table.
            ValueExpression VEtimeRange = itemValueOrMainSeries.UsesDefaultTimeNavFilter ? SpecialExpression.GlobalTimeRange() : Functions.TimeRangeFromTable.Expression(itemValueOrMainSeries.FilteredTableVE(false));

            if (HasDynamicSeries)
            {
                // Dynamic series split ValueField's values by the first field named in
                // SeriesField, within the chosen range and unit.
                DefineRequiredInputProperty("DataSource", Schema["ValueField"].DynamicTimeVariablesValuesByTimeUnitVE(Schema["SeriesField"].FieldNames[0], VEtimeRange, VEtimeUnit));
            }
            else if (ChartUnit == ChartTimeUnit.Auto)
            {
                // With Auto and static series, the overload without range and unit arguments
                // is used.
                DefineRequiredInputProperty("DataSource", Schema["MainSeries"].TimeVariablesValuesByTimeUnitVE());
            }
            else
            {
                DefineRequiredInputProperty("DataSource", Schema["MainSeries"].TimeVariablesValuesByTimeUnitVE(VEtimeRange, VEtimeUnit));
            }

            // TimeUnit always follows the global time unit. Refresh waits until it is defined.
            DefineInputProperty("TimeUnit", SpecialExpression.GlobalTimeUnit());
        }

        /// <summary>
        /// Tells an element that was never configured apart from one whose data went away.
        /// HideChart shows the no-data notice only in the second case.
        /// </summary>
        bool inputEverDefined = false;
        public void Evaluate()
        {
            if (IsInputDefined("DataSource") && IsInputDefined("TimeUnit"))
            {
                // Once both inputs have been defined, the flag is never reset.
                inputEverDefined = true;
                this.Refresh();
            }
            else
            {
                if (IsInputChangedSinceLastEvaluation("DataSource"))
                {
                    // A changed but undefined DataSource clears the data, so the next CreateSeries
                    // hides the chart.
                    DataSource = null;
                    this.Refresh();
                }

                // Otherwise do nothing. Keep the old content at the current dimensions
            }
        }

        private void DoRefresh()
        {
            if (IsDisposed)
            {
                return;
            }

            // Reset first so that a Refresh during CreateSeries can queue another pass.
            refreshScheduled = false;

            CreateSeries();
            // Only a form-factor change sets this, so normal data refreshes skip the legend.
            if (needLegendRefresh)
            {
                RefreshLegend();
            }

            needLegendRefresh = false;
        }

        /// <summary>
        /// CreateSeries hides the chart when this is null or empty.
        /// </summary>
        public IEnumerable DataSource { get; set; }

        private void HideChart(bool toHide)
        {
            // Returns when the content control cannot be found by name.
            FrameworkElement FE = FindName("MyMFFCC") as FrameworkElement;
            if (FE == null)
            {
                return;
            }

            if (toHide)
            {
                // At edit time a request to hide leaves the chart on screen unchanged.
                if (RuntimeMode == RuntimeMode.DesignSurfaceView)
                {
                    // At the EditTime and when the chart is removed from the visual tree
                    // The best thing would have been to store the last render to a RenderTargetBitmap
                    // Unfortunately the components do not respond well, probably due to non-size related reasons when they  are redrawn on such target,
                    // that's why they are left on the display, but the result that the user sees is no different
                    return;
                }
                // At runtime the chart is collapsed. The notice appears only if input was ever
                // defined, otherwise the element stays blank.
                NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                FE.Visibility = Visibility.Collapsed;
                return;
            }

            // Any non-empty data brings the chart back and removes the notice.
            NoData.Visibility = Visibility.Collapsed;
            FE.Visibility = Visibility.Visible;
        }

        private void CreateSeries()
        {
            var CurrentChart = GetChart() as XYChart;
            if (CurrentChart == null)
            {
                return;
            }

            if (Velrania.Runtime.Utils.IsNullOrEmpty(DataSource))
            {
                HideChart(true);
                return;
            }

            HideChart(false);

            // The series are always drawn against the global time context.
            CurrentChart.TimeContext = ComputingEngine.GlobalTimeContext;

            // Dynamic series are always rebuilt, because the number of series depends on the
            // distinct values in the data.
            if (HasDynamicSeries)
            {
                CurrentChart.XYChartMainArea.Clear();
                var series = CreateCompositeSeries(this.DataSource, this.SeriesKind.ToString(), this.CompositionKind, false, 0);
                if (series == null)
                {
                    // Seems there is no valid data
                    return;
                }

                CurrentChart.XYChartMainArea.Add(series);
            }
            else
            {
                // Counts the columns bound to MainSeries. Each column is one sub-series of the
                // composite series.
                int NumColumnsInMainSeries = Runtime.UtilsExt.FieldNames(Schema["MainSeries"].Input).Length;

                // Forces a rebuild when the chart has no series yet or the column count changed.
                // For example, a third column added to a two-column input gives 3 against 2
                // sub-series.
                if (CurrentChart.DataSeries.Count == 0 || ((CurrentChart.DataSeries[0] as CompositeSeries).SubSeries).Count != NumColumnsInMainSeries)
                {
                    needsSeriesRebuilding = true;
                }

                if (needsSeriesRebuilding)
                {
                    CurrentChart.XYChartMainArea.Clear();

                    var series = CreateCompositeSeries(this.DataSource, this.SeriesKind.ToString(), this.CompositionKind, false, 0);
                    // A null series leaves the main area empty after the Clear above.
                    if (series == null)
                    {
                        // Seems there is no valid data
                        return;
                    }

                    CurrentChart.XYChartMainArea.Add(series);

                    needsSeriesRebuilding = false;
                }
                else
                {
                    // The shape is unchanged, so only the first series gets the new data and the
                    // existing series objects are kept.
                    CurrentChart.DataSeries[0].DataSource = this.DataSource;
                }
            }

            foreach (var axis in CurrentChart.Axes)
            {
                // With AdjustYRangeToValues on, the axes stop using their reference value.
                axis.UseReferenceValue = !this.AdjustYRangeToValues;
            }
        }

        /// <summary>
        /// Populated the public part of GE schema
        /// </summary>
        public override void PopulateGESchema()
        {
            if (IsDisposed)
            {
                return;
            }

            // The `??` keeps an earlier item when the current schema lacks that id, as it does
            // after a mode switch.
            mainSeriesItem = Schema["MainSeries"] ?? mainSeriesItem;
            valueFieldItem = Schema["ValueField"] ?? valueFieldItem;
            seriesFieldItem = Schema["SeriesField"] ?? seriesFieldItem;

            Schema.Items.Clear();

            // Static mode exposes only MainSeries: several numeric columns, starting on simulated
            // data.
            if (!HasDynamicSeries)
            {
                if (mainSeriesItem == null)
                {
                    mainSeriesItem = new DashboardElementSchemaItem()
                    {
                        Id = "MainSeries",
                        Input = this.SimulatedDataManager.SimulatedTimeTableValue,
                        InputTableType = InputTableKind.AnyTable,
                        InputFieldType = InputColumnKind.NumericField,
                        UsesDateCoordinate = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                        AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                        AvailableAggregationRules = ComponentArt.Win.DataVisualization.Common.AggregationKind.Avg | ComponentArt.Win.DataVisualization.Common.AggregationKind.Min | ComponentArt.Win.DataVisualization.Common.AggregationKind.Max | ComponentArt.Win.DataVisualization.Common.AggregationKind.Sum | ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                        Description = "Main Series",
                    };
                }

                // When coming from dynamic mode, a MainSeries still on simulated data takes over
                // the ValueField input.
                if (valueFieldItem != null && mainSeriesItem.Input == this.SimulatedDataManager.SimulatedTimeTableValue)
                {
                    mainSeriesItem.Input = valueFieldItem.Input;
                }

                Schema.Add(mainSeriesItem);

                return;
            }

            // Dynamic mode needs one numeric value column and one text column whose values name
            // the series.
            if (valueFieldItem == null)
            {
                valueFieldItem = new DashboardElementSchemaItem()
                {
                    Id = "ValueField",
                    Input = this.SimulatedDataManager.SimulatedTimeTableValue,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    UsesDateCoordinate = true,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = ComponentArt.Win.DataVisualization.Common.AggregationKind.None,
                    AvailableAggregationRules = default(ComponentArt.Win.DataVisualization.Common.AggregationKind),
                    Description = "Value Field",
                };

                if (seriesFieldItem == null)
                {
                    seriesFieldItem = new DashboardElementSchemaItem()
                    {
                        Id = "SeriesField",
                        Input = this.SimulatedDataManager.SimulatedTimeTableCategoryValue,
                        InputTableType = InputTableKind.AnyTable,
                        InputFieldType = InputColumnKind.StringField,
                        SharesTableWithLeadingItem = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AvailableAggregationRules = default(ComponentArt.Win.DataVisualization.Common.AggregationKind),
                        Description = "Series Name Field",
                    };
                }
            }

            // If the MainSeries exisits but column info is not specified
            // create defaut value and series field columns
            if (mainSeriesItem != null && valueFieldItem.Input == this.SimulatedDataManager.SimulatedTimeTableValue)
            {
                // Builds the value field from the MainSeries input: its first table and first
                // field. For example, table Sales with first field Amount gives "Sales.Amount".
                var tableName = Runtime.UtilsExt.TableNames(mainSeriesItem.Input)[0];
                valueFieldItem.Input = tableName + "." + Runtime.UtilsExt.FieldNames(mainSeriesItem.Input)[0];
                if (Schema != null && Schema.DataProvider != null)
                {
                    // If the data provider knows the table, its first string column becomes the
                    // series field. Otherwise the series field keeps its current input.
                    var table = Schema.DataProvider.GetGenericTable(tableName);
                    if (table != null && table.StringColumns.Count > 0)
                    {
                        seriesFieldItem.Input = tableName + "." + table.StringColumns[0].Name;
                    }
                }
            }

            // ValueField goes in first and SeriesField after it. SeriesField is flagged to share
            // the leading item's table.
            Schema.Add(valueFieldItem);
            Schema.Add(seriesFieldItem);
        }

        /// <summary>
        /// this is used to preserve the state of the controller so it can be serialized to the database and retrieved at runtime
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
            {
                return;
            }

            // The base settings are written first and the chart-specific attributes after them.
            base.SerializeProperties(rootNode);

            // Enums are written by name and bools as their ToString form. DeserializeProperties
            // parses the same forms back.
            rootNode.SetAttribute("Visualization", Visualization.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("ShowLegend", ShowLegend.ToString());
            rootNode.SetAttribute("DisplayMode", this.DisplayMode.ToString());
            rootNode.SetAttribute("AdjustYRangeToValues", AdjustYRangeToValues.ToString());
            rootNode.SetAttribute("ChartUnit", ChartUnit.ToString());
        }

        /// <summary>
        /// this is used to restore the state of the controller after being retrieved from the database at runtime
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
            {
                return;
            }

            // Each attribute is applied only if it parses. A missing attribute gives an empty
            // string, which fails to parse, so the current value stays.
            base.DeserializeProperties(rootNode);
            TimeChart.VisualizationKind visualizationKind;
            if (Enum.TryParse(rootNode.GetAttribute("Visualization"), out visualizationKind))
            {
                // Setting this runs OnVisualizationChanged only when the value actually changes.
                // That callback updates the series kind and queues a rebuild.
                Visualization = visualizationKind;
            }

            NumberFormat numberFormat;
            if (Enum.TryParse< NumberFormat>(rootNode.GetAttribute("NumberFormat"), out numberFormat))
            {
                NumberFormat = numberFormat;
            }

            // Older settings stored a HasDynamicSeries flag: "true" maps to ByRows, any other
            // non-empty value to ByColumns.
            string legacyDisplayMode = rootNode.GetAttribute("HasDynamicSeries").ToLower();
            if (legacyDisplayMode != "")
            {
                DisplayMode = legacyDisplayMode == "true" ? SummaryChartDataDisplayMode.ByRows : SummaryChartDataDisplayMode.ByColumns;
            }

            SummaryChartDataDisplayMode displayMode = SummaryChartDataDisplayMode.ByColumns;
            // A DisplayMode attribute, when present, overrides the value taken from the older
            // flag.
            if (Enum.TryParse(rootNode.GetAttribute("DisplayMode"), out displayMode))
            {
                DisplayMode = displayMode;
            }

            bool showLegend;
            if (bool.TryParse(rootNode.GetAttribute("ShowLegend"), out showLegend))
            {
                ShowLegend = showLegend;
            }

            bool initYRangeToValues;
            if (bool.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out initYRangeToValues))
            {
                AdjustYRangeToValues = initYRangeToValues;
            }

            ChartTimeUnit chartUnit;
            if (Enum.TryParse(rootNode.GetAttribute("ChartUnit"), out chartUnit))
            {
                ChartUnit = chartUnit;
            }
        }

        /// <summary>
        /// Fires only for the chart in the Big form factor. A resize marks the series for
        /// rebuilding, and the refresh runs here only at edit time with data. Otherwise the rebuild
        /// waits for the next refresh.
        /// </summary>
        private void ThisXYChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            needsSeriesRebuilding = true;

            if (DataSource != null && RuntimeMode == RuntimeMode.DesignSurfaceView)
            {
                Refresh();
            }
        }
    }
}
