/*
 * Draws a chart that compares a main time series with a comparison series, plus a strip showing
 * their difference per time unit and an optional legend. ConnectToDataProvider turns the schema
 * items into four inputs: the two data sources, the time unit and the time range. Evaluate checks
 * those inputs and calls Refresh. Refresh queues DoRefresh on the dispatcher, and DoRefresh calls
 * UpdateSeries to rebuild or rebind two composite series in the XYChart of the current form
 * factor, then SetDeltaStrip to compute the differences. The needsSeriesRebuilding flag and the
 * two "scheduled" flags are shared by these steps, so any number of calls before the dispatcher
 * runs ends in one redraw. PopulateGESchema supplies simulated schema items while the dashboard is
 * designed, and the Serialize/Deserialize pair saves the settings as XML attributes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Xml;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Mapping;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using ComponentArt.Win.DataVisualization.DataGrids;
using TimeRange = ComponentArt.Win.DataVisualization.Data.TimeRange;

using Velrania.Runtime;
using Velrania.Parts;
using Velrania.Data;
using Velrania.ComputationParts.Velrania.ComputingPart;
namespace Velrania.Gallery
{
    public sealed partial class ComparisonTimeChart : TimeChartBase, global::Parts.ICanEvaluate
    {
        #region Definitions
        /// <summary>
        /// The three ways of pairing the main and comparison series; SetVisualization turns each
        /// value into the style strings of the two series descriptors.
        /// </summary>
        public enum VisualizationKind
        {
            /// <summary>
            /// Main series drawn as "Bar", comparison series as "AreaStep".
            /// </summary>
            BarVsStepArea,
            /// <summary>
            /// Main series drawn as "BarThickRight" and comparison series as "BarThinLeft", each
            /// with bar bounds taken from ChartSeriesConstant.
            /// </summary>
            BarVsThinBar,
            /// <summary>
            /// SetVisualization draws the main series as "Bar" and the comparison series as "Line".
            /// </summary>
            LineVsBar
        }
        #endregion
        #region Dependency Properties

        /// <summary>
        /// Chooses how the two series are drawn; the default is BarVsStepArea.
        /// </summary>
        [UIProperty("Series Visualization")]
        public VisualizationKind Visualization
        {
            get { return (VisualizationKind)this.GetValue(VisualizationKindProperty); }
            set { this.SetValue(VisualizationKindProperty, value); }
        }
        public static readonly DependencyProperty VisualizationKindProperty =
            DependencyProperty.Register("Visualization", typeof(VisualizationKind), typeof(ComparisonTimeChart),
            new PropertyMetadata(VisualizationKind.BarVsStepArea, OnVisualizationKindChanged));
        /// <summary>
        /// Rewrites the descriptor styles and marks the series for rebuilding. A redraw is
        /// requested only in Runtime mode; in other modes the new styles wait for the next Refresh.
        /// </summary>
        private static void OnVisualizationKindChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)o;
            if (comparisonTimeChart.IsDisposed) return;
            comparisonTimeChart.SetVisualization();
            if (comparisonTimeChart.RuntimeMode == Runtime.RuntimeMode.Running) comparisonTimeChart.Refresh();
        }

        /// <summary>
        /// When true, the comparison series shows the main series' colors; when false, the palette
        /// continues past the main series so both get their own colors.
        /// </summary>
        [UIProperty("Reuse Colors on Comparison Series")]
        public bool ReuseColorsOnComparisonSeries // showing first series colors on the second, if false show both
        {
            get { return (bool)this.GetValue(ReuseColorsOnComparisonSeriesProperty); }
            set { this.SetValue(ReuseColorsOnComparisonSeriesProperty, value); }
        }
        public static readonly DependencyProperty ReuseColorsOnComparisonSeriesProperty =
            DependencyProperty.Register("ReuseColorsOnComparisonSeries", typeof(bool), typeof(ComparisonTimeChart),
            new PropertyMetadata(false, OnReuseColorsOnComparisonSeriesChanged));
        /// <summary>
        /// Does not restyle the descriptors. UpdateSeries reads this property directly when it sets
        /// ContinuousPalette, and that happens when the series are rebuilt, which Refresh forces in
        /// Runtime mode.
        /// </summary>
        private static void OnReuseColorsOnComparisonSeriesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)o;
            if (comparisonTimeChart.IsDisposed) return;
            if (comparisonTimeChart.RuntimeMode == Runtime.RuntimeMode.Running) comparisonTimeChart.Refresh();
        }
        /// <summary>
        /// Direction in which values grow on the chart; it is mirrored into ViewModel, where the
        /// chart reads it.
        /// </summary>
        [UIProperty("Value Direction")]
        public ValueOrientation ValueDirection
        {
            get { return (ValueOrientation)this.GetValue(ValueDirectionProperty); }
            set { this.SetValue(ValueDirectionProperty, value); }
        }
        public static readonly DependencyProperty ValueDirectionProperty =
            DependencyProperty.Register("ValueDirection", typeof(ValueOrientation), typeof(ComparisonTimeChart),
            new PropertyMetadata(default(ValueOrientation), OnValueDirectionPropertyChanged));
        /// <summary>
        /// Copies the new value into ViewModel before refreshing, so the redraw uses the new
        /// direction.
        /// </summary>
        private static void OnValueDirectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)d;
            if (comparisonTimeChart.IsDisposed) return;
            comparisonTimeChart.ViewModel.ValueDirection = (ValueOrientation)e.NewValue;
            if (comparisonTimeChart.RuntimeMode == Runtime.RuntimeMode.Running) comparisonTimeChart.Refresh();
        }

        public FormatType DeltastripFormatType
        {
            get { return (FormatType)this.GetValue(DeltastripFormatTypeProperty); }
            set { this.SetValue(DeltastripFormatTypeProperty, value); }
        }
        public static readonly DependencyProperty DeltastripFormatTypeProperty =
            DependencyProperty.Register("DeltastripFormatType", typeof(FormatType), typeof(ComparisonTimeChart),
            new PropertyMetadata(FormatType.Normal, OnDeltastripFormatTypeChanged));
        private static void OnDeltastripFormatTypeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)o;
        }

        public string DeltastripFormatString
        {
            get { return (string)this.GetValue(DeltastripFormatStringProperty); }
            set { this.SetValue(DeltastripFormatStringProperty, value); }
        }
        public static readonly DependencyProperty DeltastripFormatStringProperty =
            DependencyProperty.Register("DeltastripFormatString", typeof(string), typeof(ComparisonTimeChart),
            new PropertyMetadata(null, OnDeltastripFormatStringChanged));
        private static void OnDeltastripFormatStringChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)o;
        }

        /// <summary>
        /// Shows or hides the legend; the default is hidden.
        /// </summary>
        [UIProperty("Show Legend")]
        public bool ShowLegend
        {
            get { return (bool)this.GetValue(ShowLegendProperty); }
            set { this.SetValue(ShowLegendProperty, value); }
        }
        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register("ShowLegend", typeof(bool), typeof(ComparisonTimeChart),
            new PropertyMetadata(false, OnShowLegendChanged));
        /// <summary>
        /// Only the legend is redone, through the queued RefreshLegend, not the whole chart.
        /// </summary>
        private static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ComparisonTimeChart comparisonTimeChart = (ComparisonTimeChart)o;
            if (comparisonTimeChart.IsDisposed) return;
            comparisonTimeChart.RefreshLegend();
        }
        #endregion
        #region Class data members
        /// <summary>
        /// Set in MFFCC_FormFactorChanged to the first XYChart inside the active form factor; it
        /// stays null until that event fires, and GetChart returns it.
        /// </summary>
        XYChart m_CurrentXYChart; // the chart type in the form factor content control
        /// <summary>
        /// Active form factor, passed to ChartHelper.HandleLegend to place or hide the legend.
        /// </summary>
        FormFactor m_FormFactor;
        /// <summary>
        /// True while a DoRefreshLegend call is queued, so RefreshLegend queues no second one.
        /// </summary>
        bool refreshLegendScheduled = false;
        /// <summary>
        /// Set when the form factor changes; DoRefresh then redraws the legend after the series,
        /// and clears the flag.
        /// </summary>
        bool needLegendRefresh = false;
        /// <summary>
        /// True while a DoRefresh call is queued, so that repeated Refresh calls coalesce into one.
        /// </summary>
        bool refreshScheduled = false;
        /// <summary>
        /// Becomes true the first time Evaluate sees both data sources defined; HideChart then
        /// shows the NoData control instead of blank space.
        /// </summary>
        bool inputEverDefined = false;
        /// <summary>
        /// The six schema items are kept between PopulateGESchema calls. That method clears
        /// Schema.Items, and these fields let bindings survive the clear and a switch between
        /// static and dynamic series.
        /// </summary>
        DashboardElementSchemaItem mainSeriesItem;
        DashboardElementSchemaItem comparisonSeriesItem;
        DashboardElementSchemaItem mainValueFieldItem;
        DashboardElementSchemaItem mainSeriesFieldItem;
        DashboardElementSchemaItem comparisonValueFieldItem;
        DashboardElementSchemaItem comparisonSeriesFieldItem;
        #endregion
        #region Constructor and Initialization
        /// <summary>
        /// Index 0 of SeriesDescriptors is always the main series and index 1 the comparison
        /// series; SetVisualization and UpdateSeries both rely on that order.
        /// </summary>
        public ComparisonTimeChart()
        {
            InitializeComponent();
            // A property-changed callback does not run for the default value, so the default
            // ValueDirection is copied into ViewModel by hand here.
            this.ViewModel.ValueDirection = this.ValueDirection;
            this.SeriesDescriptors = new SeriesDescriptor[]
            {
                new SeriesDescriptor()
                {
                    SeriesSchemaItemId = "MainSeries",
                    SeriesStyle = "Bar",
                    CompositionKind = CompositionKind.Lift
                },
                new SeriesDescriptor()
                {
                    SeriesSchemaItemId = "ComparisonSeries",
                    SeriesStyle = "Bar",
                    CompositionKind = CompositionKind.Lift
                }
            };
            // Must come after SeriesDescriptors is assigned, because it writes to indexes 0 and 1.
            SetVisualization();
            this.SizeChanged += new SizeChangedEventHandler(this.ComparisonTimeChart_SizeChanged);
            this.Loaded += new RoutedEventHandler(this.ChartLoaded); // for initial show of legend
        }
        /// <summary>
        /// Places or hides the legend for the control's first real size. If no form factor has been
        /// chosen yet, it does nothing and leaves needLegendRefresh for DoRefresh.
        /// </summary>
        private void ChartLoaded (object sender, RoutedEventArgs e)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (m_FormFactor != null)
            {
                Gallery.ChartHelper.HandleLegend(this.ShowLegend, m_FormFactor, new Size(ActualWidth, ActualHeight));
                needLegendRefresh = false;
            }
        }
        #endregion
        #region Standard and event Handlers
        /// <summary>
        /// Any resize of the whole control asks for a redraw; Refresh merges bursts of resize
        /// events into one queued DoRefresh.
        /// </summary>
        private void ComparisonTimeChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.IsDisposed)
            {
                return;
            }

            this.Refresh();
        }

        /// <summary>
        /// A resize of the inner chart forces the series to be rebuilt, but only in Runtime mode;
        /// in other modes it is ignored.
        /// </summary>
        private void ThisXYChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.RuntimeMode == RuntimeMode.Running)
            {
                this.needsSeriesRebuilding = true;
                this.Refresh();
            }
        }
        #endregion
        #region Public and Implementation Methods
        /// <summary>
        /// Queues DoRefreshLegend at most once. For example, three ShowLegend changes made before
        /// the dispatcher runs lead to a single HandleLegend call.
        /// </summary>
        public void RefreshLegend()
        {
            if (refreshLegendScheduled == false)
            {
                refreshLegendScheduled = true;
                ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(this.DoRefreshLegend);
            }
        }
        /// <summary>
        /// On a disposed control it returns before clearing refreshLegendScheduled, so
        /// RefreshLegend never queues another call.
        /// </summary>
        private void DoRefreshLegend()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // The flag is cleared before the legend work, so a RefreshLegend call made during
            // HandleLegend can queue a fresh pass.
            refreshLegendScheduled = false;

            if (m_FormFactor != null)
            {
                Gallery.ChartHelper.HandleLegend(this.ShowLegend, m_FormFactor, new Size(ActualWidth, ActualHeight));
                needLegendRefresh = false;
            }
        }

        /// <summary>
        /// Sets both descriptors to Lift composition, copies the color-reuse choice to the
        /// comparison descriptor, and picks the two styles from Visualization. It always ends by
        /// marking the series for rebuilding, because a style change needs new series objects.
        /// </summary>
        private void SetVisualization()
        {
            this.SeriesDescriptors[0].CompositionKind = CompositionKind.Lift; // main
            this.SeriesDescriptors[1].CompositionKind = CompositionKind.Lift; // comparison
            this.SeriesDescriptors[1].ReuseMainSeriesColors = this.ReuseColorsOnComparisonSeries;
            this.SeriesDescriptors[0].BarRelativeEnd = this.SeriesDescriptors[0].BarRelativeBegin;
            this.SeriesDescriptors[1].BarRelativeEnd = this.SeriesDescriptors[1].BarRelativeBegin;
            switch (this.Visualization)
            {
                case VisualizationKind.BarVsStepArea:
                    this.SeriesDescriptors[0].SeriesStyle = "Bar"; // main
                    this.SeriesDescriptors[1].SeriesStyle = "AreaStep"; // comparison
                    break;
                case VisualizationKind.BarVsThinBar:
                    this.SeriesDescriptors[0].SeriesStyle = "BarThickRight"; // main
                    // UpdateSeries applies these bounds only when begin is less than end.
                    this.SeriesDescriptors[0].BarRelativeBegin = ChartSeriesConstant.ThickBarStart;
                    this.SeriesDescriptors[0].BarRelativeEnd = ChartSeriesConstant.ThickBarEnd;
                    this.SeriesDescriptors[1].SeriesStyle = "BarThinLeft"; // comparison
                    this.SeriesDescriptors[1].BarRelativeBegin = ChartSeriesConstant.ThinBarStart;
                    this.SeriesDescriptors[1].BarRelativeEnd = ChartSeriesConstant.ThinBarEnd;
                    break;
                case VisualizationKind.LineVsBar:
                    this.SeriesDescriptors[0].SeriesStyle = "Bar"; // main
                    this.SeriesDescriptors[1].SeriesStyle = "Line"; // comparison
                    break;
            }
            needsSeriesRebuilding = true;
        }
        /// <summary>
        /// Returns the XYChart of the current form factor, or null before the first
        /// FormFactorChanged. Each call pushes the control's TimeContext onto the chart first.
        /// </summary>
        public override ChartBase GetChart() // override and return variable of (XYChart type)
        {
            if (m_CurrentXYChart != null)
            {
                m_CurrentXYChart.TimeContext = TimeContext;
            }
            return m_CurrentXYChart;
        }
        /// <summary>
        /// Defines the inputs that Evaluate later checks. With dynamic series the leading item is
        /// MainSeriesValueField; otherwise it is MainSeries.
        /// </summary>
        public override void ConnectToDataProvider()
        {
            DashboardElementSchemaItem mainSeriesItem = HasDynamicSeries ? Schema["MainSeriesValueField"] : Schema["MainSeries"];
            ValueExpression chartUnitVE;
            // Auto takes the global time unit when the main item uses the date coordinate;
            // otherwise it takes the unit of the item's filtered table.
            if (ChartUnit == ChartTimeUnit.Auto)
            {
                chartUnitVE = mainSeriesItem.UsesDateCoordinate
                    ? Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeUnit()
                    : Functions.TimeUnitFromTable.Expression(mainSeriesItem.FilteredTableVE(false));
            }
            else
            {
                // The cast keeps the numeric value, so each other ChartTimeUnit member becomes the
                // TimeUnit with the same number.
                ComponentArt.Win.DataVisualization.Common.TimeUnit t = (ComponentArt.Win.DataVisualization.Common.TimeUnit)ChartUnit;
                chartUnitVE = ValueExpression.FromValue(t);
            }

            // If the main item does not use the default time navigator filter, the range comes
            // from its own filtered table; otherwise the global time range is used.
            var nonDefaultNav = mainSeriesItem.UsesDefaultTimeNavFilter == false;
            var timeRangeVE = nonDefaultNav
                ? Functions.TimeRangeFromTable.Expression(
                    mainSeriesItem.FilteredTableVE(false))
                : Velrania.ComputationParts.Velrania.ComputingPart.SpecialExpression.GlobalTimeRange();

            // Dynamic series: each value field is split into series by the first field of its
            // matching name field, over the chosen range and unit.
            if (HasDynamicSeries)
            {
                DefineInputProperty("MainDataSource", Schema["MainSeriesValueField"].DynamicTimeVariablesValuesByTimeUnitVE(Schema["MainSeriesField"].FieldNames[0], timeRangeVE, chartUnitVE));
                DefineInputProperty("CompDataSource", Schema["ComparisonSeriesValueField"].DynamicTimeVariablesValuesByTimeUnitVE(Schema["ComparisonSeriesField"].FieldNames[0], timeRangeVE, chartUnitVE));
            }
            else
            {
                // Static series with Auto use the item's own unit and range, so no range or
                // unit expression is passed.
                if (ChartUnit == ChartTimeUnit.Auto)
                {
                    DefineInputProperty("MainDataSource", Schema["MainSeries"].TimeVariablesValuesByTimeUnitVE());
                    DefineInputProperty("CompDataSource", Schema["ComparisonSeries"].TimeVariablesValuesByTimeUnitVE());
                }
                else
                {
                    DefineInputProperty("MainDataSource", Schema["MainSeries"].TimeVariablesValuesByTimeUnitVE(timeRangeVE, chartUnitVE));
                    DefineInputProperty("CompDataSource", Schema["ComparisonSeries"].TimeVariablesValuesByTimeUnitVE(timeRangeVE, chartUnitVE));
                }
            }
            // TimeUnit and TimeRange are defined as inputs too, so Evaluate can wait until they
            // are ready.
            DefineInputProperty("TimeUnit", chartUnitVE);
            DefineInputProperty("TimeRange", timeRangeVE);
        }

        /// <summary>
        /// Switches to the chart of the new form factor, connects the data again and asks for a
        /// redraw. The new content must contain an XYChart, because the result is used without a
        /// null check.
        /// </summary>
        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed)
            {
                return;
            }

            m_FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;
            m_CurrentXYChart = Velrania.Runtime.Utils.GetFirstDescendantOfType(m_FormFactor.Content as DependencyObject, typeof(XYChart)) as XYChart;
            // The legend is placed during the next DoRefresh, after the series of the new chart
            // exist.
            needLegendRefresh = true; // legend Refresh postponed to draw Refresh

            m_CurrentXYChart.Language = System.Windows.Markup.XmlLanguage.GetLanguage(Language);
            base.ConnectToDataProvider();
            Refresh();
        }
        /// <summary>
        /// Does nothing until both data sources are defined inputs. Otherwise it syncs the chart
        /// language and queues one DoRefresh. In Runtime mode every Refresh rebuilds the series; in
        /// other modes UpdateSeries decides.
        /// </summary>
        public override void Refresh()
        {
            if (IsInputDefined("MainDataSource") == false ||
              IsInputDefined("CompDataSource") == false)
            {
                return;
            }
            if (this.GetChart() != null)
            {
                this.GetChart().Language = System.Windows.Markup.XmlLanguage.GetLanguage(Language);
            }

            if (this.refreshScheduled == false)
            {
                if (this.RuntimeMode == RuntimeMode.Running)
                {
                    this.needsSeriesRebuilding = true;
                }
                this.refreshScheduled = true;
                ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(this.DoRefresh);
            }
        }
        /// <summary>
        /// Runs on the dispatcher: updates the series and the delta strip, then the legend if a
        /// form factor change asked for it.
        /// </summary>
        private void DoRefresh()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // Cleared before the work, so a Refresh raised while updating can queue another pass.
            this.refreshScheduled = false;

            UpdateSeries();

            if (this.needLegendRefresh == true)
            {
                this.RefreshLegend();
            }
            this.needLegendRefresh = false;
        }
        #endregion

      #region ICanEvaluate Members
        /// <summary>
        /// These four properties have the same names as the inputs defined in
        /// ConnectToDataProvider.
        /// </summary>
        public EnumerableItemsByTimeUnit MainDataSource { get; set; }
        public EnumerableItemsByTimeUnit CompDataSource { get; set; }
        public TimeRange TimeRange { get; set; }
        public ComponentArt.Win.DataVisualization.Common.TimeUnit TimeUnit { get; set; }
        /// <summary>
        /// Waits while a connected TimeRange or TimeUnit input has no value, or while no time unit
        /// is known at all. It records that the data was once defined, or hides the chart, and then
        /// asks for a redraw.
        /// </summary>
        public void Evaluate()
        {
            // Validate inputs
            if (IsInputConnected("TimeRange") &&
                IsInputDefined("TimeRange") == false)
            {
                return;
            }

            if (IsInputConnected("TimeUnit") &&
                IsInputDefined("TimeUnit") == false)
            {
                return;
            }

            // This reads MainDataSource.TimeUnit only when TimeUnit is Unspecified, and
            // only when MainDataSource is non-null.
            if (this.TimeUnit == ComponentArt.Win.DataVisualization.Common.TimeUnit.Unspecified
               && this.MainDataSource != null
               && this.MainDataSource.TimeUnit == ComponentArt.Win.DataVisualization.Common.TimeUnit.Unspecified)
            {
                return;
            }



            if (IsInputDefined("MainDataSource") &&
                IsInputDefined("CompDataSource"))
            {
                inputEverDefined = true;
            }
            else
            {
                // In Runtime mode HideChart does nothing, so a running dashboard keeps its last
                // drawing.
                HideChart(true);
            }

            Refresh();
        }
        /// <summary>
        /// Chooses between rebuilding the series and only swapping their data sources, then
        /// refreshes the delta strip and the axis range rule. If either source is null or empty,
        /// the chart is hidden instead.
        /// </summary>
        private void UpdateSeries()
        {
            if (this.GetChart() == null)
            {
                return;
            }

            // With dynamic series the number of sub-series comes from the data itself, so the
            // series are always rebuilt.
            if (this.HasDynamicSeries)
            {
                needsSeriesRebuilding = true;
            }
            else
            {
                // set number of sub series for each series if data changed                
                int mainCount = Schema["MainSeries"].Input.FieldNames().Length;
                // The series are rebuilt when the chart has fewer than two series or the
                // sub-series counts no longer match the bound columns. For example, if the main
                // series is bound to 3 columns but the chart's main series has 2 sub-series, they
                // are rebuilt.
                int compareCount = Schema["ComparisonSeries"].Input.FieldNames().Length;
                if ((GetChart().DataSeries.Count < 2) ||
                    ((GetChart().DataSeries[0] as CompositeSeries).SubSeries.Count != mainCount) ||
                    ((GetChart().DataSeries[1] as CompositeSeries).SubSeries.Count != compareCount))
                {
                    needsSeriesRebuilding = true;
                }
            }

            if (Velrania.Runtime.Utils.IsNullOrEmpty(MainDataSource) == false &&
                Velrania.Runtime.Utils.IsNullOrEmpty(CompDataSource) == false)
            {
                HideChart(false);

                // The main series is added first and the comparison second, which keeps
                // DataSeries[0] and DataSeries[1] in the order that the rebind branch and the
                // count check expect.
                if (needsSeriesRebuilding == true)
                {
                    (GetChart() as XYChart).XYChartMainArea.Clear();
                    GetChart().TimeContext = this.ComputingEngine.GlobalTimeContext;
                    // Main, with sub-series
                    SeriesDescriptor sd = this.SeriesDescriptors[0]; // main
                    CompositeSeries series = this.CreateCompositeSeries(MainDataSource, sd.SeriesStyle, sd.CompositionKind, true, 0);
                    if (series == null)
                    {
                        // Returning here leaves the main area empty and skips the delta strip and
                        // axis update.
                        return;
                    }
                    if (sd.BarRelativeBegin < sd.BarRelativeEnd)
                    {
                        series.BarRelativeBegin = sd.BarRelativeBegin;
                        series.BarRelativeEnd = sd.BarRelativeEnd;
                    }
                    (GetChart() as XYChart).XYChartMainArea.Add(series);

                    // Comparison, with sub-series
                    sd = this.SeriesDescriptors[1];
                    CompositeSeries cmpSeries = this.CreateCompositeSeries(CompDataSource, sd.SeriesStyle, sd.CompositionKind, true, 1);
                    if (cmpSeries == null)
                    {
                        // Returning here leaves only the main series in the area.
                        return;
                    }
                    // With reused colors the comparison palette starts again at the first color,
                    // so sub-series n of both series share a color.
                    cmpSeries.ContinuousPalette = this.ReuseColorsOnComparisonSeries == false; // if reuse colors, do not shift palette
                    if (sd.BarRelativeBegin < sd.BarRelativeEnd)
                    {
                        cmpSeries.BarRelativeBegin = sd.BarRelativeBegin;
                        cmpSeries.BarRelativeEnd = sd.BarRelativeEnd;
                    }
                    (GetChart() as XYChart).XYChartMainArea.Add(cmpSeries);
                }
                else
                {
                    // The series objects already match, so only their data is replaced.
                    GetChart().DataSeries[0].DataSource = MainDataSource;
                    GetChart().DataSeries[1].DataSource = CompDataSource;
                }

                SetDeltaStrip();

                // Tweek y axis
                foreach (Axis axis in (GetChart() as XYChart).Axes)
                {
                    // Unless AdjustYRangeToValues is set, every axis uses its reference value.
                    axis.UseReferenceValue = this.AdjustYRangeToValues == false;
                }
            }
            else
            {
                HideChart(true);
            }
        }
        /// <summary>
        /// Shows the chart or the NoData control. In Runtime mode hiding is ignored. In other modes
        /// NoData appears only after data was once defined; before that, both are collapsed.
        /// </summary>
        private void HideChart(bool toHide)
        {
            FrameworkElement f = this.FindName("MFFCC") as FrameworkElement;
            if (null == f)
            {
                return;
            }

            if (toHide)
            {
                if (this.RuntimeMode == RuntimeMode.Running)
                {
                    return;
                }
                
                NoData.Visibility = this.inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                f.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoData.Visibility = Visibility.Collapsed;
                f.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills DeltaStripDataSource with the difference between the totals of the two series for
        /// each time unit. It needs both data sources to carry a TimeDependentCompositeVariable;
        /// otherwise the strip is left unchanged.
        /// </summary>
        private void SetDeltaStrip()
        {
            if (MainDataSource == null ||
              CompDataSource == null)
            {
                return;
            }
            TimeDependentCompositeVariable mainVariable = MainDataSource.Variable as TimeDependentCompositeVariable;
            TimeDependentCompositeVariable compVariable = CompDataSource.Variable as TimeDependentCompositeVariable;
            if (mainVariable == null ||
              compVariable == null)
            {
                return;
            }
            mainVariable.TimeContext = ComputingEngine.GlobalTimeContext;
            compVariable.TimeContext = ComputingEngine.GlobalTimeContext;

            // The percent formats use three sections: positive, negative and zero. With the first
            // one, 0.12 shows as " +12%", -0.05 as " -5%" and 0 as " 0%"; the second one adds two
            // decimals, so 0.1234 shows as " +12.34%".
            if (this.NumberFormat == ComponentArt.Win.DataVisualization.Utils.NumberFormat.PercentAutoSign)
            {
                ViewModel.DeltastripFormatType = FormatType.Custom;
                ViewModel.DeltastripFormatString = "{0: +#,###,##0%; -#,###,##0%; 0%}";
            }
            else if (this.NumberFormat == ComponentArt.Win.DataVisualization.Utils.NumberFormat.PercentWithDigitsAutoSign)
            {
                ViewModel.DeltastripFormatType = FormatType.Custom;
                ViewModel.DeltastripFormatString = "{0: +#,###,##0.00%; -#,###,##0.00%; 0%}";
            }
            else
            {
                ViewModel.DeltastripFormatType = FormatType.Normal;
            }

            // Create a comparison variable
            TimeDependentVariable totalMain = mainVariable.GetTotalVariable();
            TimeDependentVariable totalCompare = compVariable.GetTotalVariable();

            // The main total is named "Value" and the comparison total "Target" before they are
            // paired into the comparison variable.
            totalMain.Id = "Value";
            totalCompare.Id = "Target";

            TimeDependentComparison comparisonVariable = TimeDependentComparison.CreateFromVariables(totalMain, totalCompare);
            comparisonVariable.TimeContext = ComputingEngine.GlobalTimeContext;
            // The TimeUnit input wins; when it is Unspecified, the unit of the main data source is
            // used.
            ComponentArt.Win.DataVisualization.Common.TimeUnit timeUnit = this.TimeUnit;
            if (timeUnit == ComponentArt.Win.DataVisualization.Common.TimeUnit.Unspecified && MainDataSource != null)
            {
                timeUnit = MainDataSource.TimeUnit;
            }
            // The differences cover the range from xStart to xEnd at the chosen unit.
            this.DeltaStripDataSource = comparisonVariable.GetValuesInRange(new TimeRange(this.xStart, this.xEnd), timeUnit);
        }
        #endregion

      #region IHasSimulatedData Members
        /// <summary>
        /// Rebuilds the schema items for the current mode. It keeps bound items, creates simulated
        /// ones where none exist, and carries bindings across a switch between static and dynamic
        /// series.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (this.IsDisposed ||
              base.DataProvider == null)
            {
                return;
            }

            // The `??` keeps the cached item when the current schema lacks that id, so items from
            // the other mode survive the Clear below.
            mainSeriesItem = Schema["MainSeries"] ?? mainSeriesItem;
            comparisonSeriesItem = Schema["ComparisonSeries"] ?? comparisonSeriesItem;
            mainValueFieldItem = Schema["MainSeriesValueField"] ?? mainValueFieldItem;
            mainSeriesFieldItem = Schema["MainSeriesField"] ?? mainSeriesFieldItem;
            comparisonValueFieldItem = Schema["ComparisonSeriesValueField"] ?? comparisonValueFieldItem;
            comparisonSeriesFieldItem = Schema["ComparisonSeriesField"] ?? comparisonSeriesFieldItem;

            // Prepare Schema
            Schema.Items.Clear();
            if (HasDynamicSeries == false)
            {
                // The comparison item is created together with the main item, so only the main
                // item is tested.
                if (mainSeriesItem == null)
                {
                    mainSeriesItem = new DashboardElementSchemaItem()
                    {
                        Id = "MainSeries",
                        Input = SimulatedDataManager.SimulatedTimeTableValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.NumericField,
                        UsesDateCoordinate = true,
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.All,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                        Description = "Main Series"
                    };

                    comparisonSeriesItem = new DashboardElementSchemaItem()
                    {
                        Id = "ComparisonSeries",
                        Input = SimulatedDataManager.SimulatedTimeComparisonTableValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.NumericField,
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.All,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                        Description = "Comparison series"
                    };
                }

                // Switching to static series: if MainSeries still holds simulated data, it takes
                // the bound input of the dynamic value field.
                if (mainValueFieldItem != null &&
                  mainSeriesItem.Input == SimulatedDataManager.SimulatedTimeTableValue)
                {
                    mainSeriesItem.Input = mainValueFieldItem.Input;
                }

                if (comparisonValueFieldItem != null &&
                  comparisonSeriesItem.Input == SimulatedDataManager.SimulatedTimeComparisonTableValue)
                {
                    comparisonSeriesItem.Input = comparisonValueFieldItem.Input;
                }

                Schema.Add(mainSeriesItem);
                Schema.Add(comparisonSeriesItem);
            }
            else
            {
                if (mainValueFieldItem == null)
                {
                    mainValueFieldItem = new DashboardElementSchemaItem()
                    {
                        Id = "MainSeriesValueField",
                        Input = SimulatedDataManager.SimulatedTimeTableValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.NumericField,
                        UsesDateCoordinate = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.None,
                        Description = "Main Series Value Field"
                    };

                    mainSeriesFieldItem = new DashboardElementSchemaItem()
                    {
                        Id = "MainSeriesField",
                        Input = SimulatedDataManager.SimulatedTimeTableCategoryValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.StringField,
                        SharesTableWithLeadingItem = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AvailableAggregationRules = AggregationKind.None,
                        Description = "Main Series Name Field"
                    };

                    comparisonValueFieldItem = new DashboardElementSchemaItem()
                    {
                        Id = "ComparisonSeriesValueField",
                        Input = SimulatedDataManager.SimulatedTimeComparisonTableValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.NumericField,
                        UsesDateCoordinate = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.None,
                        Description = "Comparison Series Value Field"
                    };

                    comparisonSeriesFieldItem = new DashboardElementSchemaItem()
                    {
                        Id = "ComparisonSeriesField",
                        Input = SimulatedDataManager.SimulatedTimeTableCategoryValue,
                        InputTableType = InputTableKind.TimeTable,
                        InputFieldType = InputColumnKind.StringField,
                        SharesTableWithLeadingItem = true,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AvailableAggregationRules = AggregationKind.None,
                        Description = "Comparison Series Name Field"
                    };
                }

                // work-a-round: do not override previous configuration if new binding is still unset
                if (mainSeriesItem != null &&
                  mainSeriesItem.Input != SimulatedDataManager.SimulatedTimeTableValue &&
                  mainValueFieldItem.Input == SimulatedDataManager.SimulatedTimeTableValue &&
                  comparisonSeriesItem != null &&
                  comparisonSeriesItem.Input != SimulatedDataManager.SimulatedTimeComparisonTableValue &&
                  comparisonValueFieldItem.Input == SimulatedDataManager.SimulatedTimeComparisonTableValue &&
                  Schema != null &&
                  Schema.DataProvider != null)
                {
                    // Carries a static binding over to the dynamic items. The value path is
                    // "table.firstField", and the name path uses the table's first string column.
                    // For example, a main series bound to table Sales, field Amount, with first
                    // string column Region gives "Sales.Amount" and "Sales.Region".
                    string tableName = mainSeriesItem.Input.TableNames()[0];
                    string valueFieldPath = null;
                    string seriesFieldPath = null;
                    valueFieldPath = tableName + "." + mainSeriesItem.Input.FieldNames()[0];
                    GenericTable genericTable = Schema.DataProvider.GetGenericTable(tableName);
                    if (genericTable != null && genericTable.StringColumns.Count > 0)
                    {
                        seriesFieldPath = tableName + "." + genericTable.StringColumns[0].Name;
                    }

                    tableName = comparisonSeriesItem.Input.TableNames()[0];
                    string cmpValueFieldPath = null;
                    string cmpSeriesFieldPath = null;
                    cmpValueFieldPath = tableName + "." + comparisonSeriesItem.Input.FieldNames()[0];
                    genericTable = Schema.DataProvider.GetGenericTable(tableName);
                    if (genericTable != null && genericTable.StringColumns.Count > 0)
                    {
                        cmpSeriesFieldPath = tableName + "." + genericTable.StringColumns[0].Name;
                    }

                    // The inputs are replaced only when all four paths were found; otherwise the
                    // dynamic items keep their simulated inputs.
                    if (valueFieldPath != null &&
                      seriesFieldPath != null &&
                      cmpValueFieldPath != null &&
                      cmpSeriesFieldPath != null)
                    {
                        mainValueFieldItem.Input = valueFieldPath;
                        mainSeriesFieldItem.Input = seriesFieldPath;
                        comparisonValueFieldItem.Input = cmpValueFieldPath;
                        comparisonSeriesFieldItem.Input = cmpSeriesFieldPath;
                    }
                }

                // Value field items come before their name field items.
                Schema.Add(mainValueFieldItem);
                Schema.Add(mainSeriesFieldItem);
                Schema.Add(comparisonValueFieldItem);
                Schema.Add(comparisonSeriesFieldItem);
            }
        }
      #endregion
      #region IGalleryElementWithXmlMerge Members
        /// <summary>
        /// Writes each setting as its ToString text, so booleans become "True"/"False" and enums
        /// become member names.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (this.IsDisposed)
            {
                return;
            }

            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("Visualization", this.Visualization.ToString());
            rootNode.SetAttribute("ReuseColorsOnComparisonSeries", this.ReuseColorsOnComparisonSeries.ToString());
            rootNode.SetAttribute("ValueDirection", this.ValueDirection.ToString());
            rootNode.SetAttribute("NumberFormat", this.NumberFormat.ToString());
            rootNode.SetAttribute("ShowLegend", this.ShowLegend.ToString());
            rootNode.SetAttribute("HasDynamicSeries", this.HasDynamicSeries.ToString());
            rootNode.SetAttribute("AdjustYRangeToValues", this.AdjustYRangeToValues.ToString());
            rootNode.SetAttribute("ChartUnit", this.ChartUnit.ToString());
        }

        /// <summary>
        /// Each attribute is applied only when it parses, so a missing or unreadable attribute
        /// leaves the property at its current value. Setting these properties runs their change
        /// callbacks.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (this.IsDisposed)
            {
                return;
            }

            base.DeserializeProperties(rootNode);

            VisualizationKind vk;
            if (Enum.TryParse(rootNode.GetAttribute("Visualization"), out vk) == true)
            {
                this.Visualization = vk;
            }
            bool b;
            if (Boolean.TryParse(rootNode.GetAttribute("ReuseColorsOnComparisonSeries"), out b) == true)
            {
                this.ReuseColorsOnComparisonSeries = b;
            }
            ValueOrientation vo;
            if (Enum.TryParse(rootNode.GetAttribute("ValueDirection"), out vo) == true)
            {
                this.ValueDirection = vo;
            }
            ComponentArt.Win.DataVisualization.Utils.NumberFormat nf;
            if (Enum.TryParse(rootNode.GetAttribute("NumberFormat"), out nf) == true)
            {
                this.NumberFormat = nf;
            }
            if (Boolean.TryParse(rootNode.GetAttribute("ShowLegend"), out b) == true)
            {
                this.ShowLegend = b;
            }
            // For backwards compatibility with older dash files saved with the old format
            String olderFormatOfRootNode = rootNode.GetAttribute("HasDynamicSeries").ToLower();
            // HasDynamicSeries, when present, maps "true" in any case to ByRows and any other text
            // to ByColumns.
            if (olderFormatOfRootNode != "")
            {
                this.DisplayMode = olderFormatOfRootNode == "true" ? SummaryChartDataDisplayMode.ByRows : SummaryChartDataDisplayMode.ByColumns;
            }
            // For newer dash file formats
            SummaryChartDataDisplayMode sdm= SummaryChartDataDisplayMode.ByColumns;
            // DisplayMode is read after the older attribute, so it overrides that result when it
            // parses.
            if (Enum.TryParse(rootNode.GetAttribute("DisplayMode"), out sdm) == true)
            {
                this.DisplayMode = sdm;
            }

            if (Boolean.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out b) == true)
            {
                this.AdjustYRangeToValues = b;
            }
            ChartTimeUnit cunit;
            if (Enum.TryParse(rootNode.GetAttribute("ChartUnit"), out cunit) == true)
            {
                this.ChartUnit = cunit;
            }
        }
        #endregion
      } // ComparisonTimeChart
} // namespace
