/*
 * Defines a time-chart element whose settings for time unit, number format, Y-range adjustment and
 * data layout mark series for rebuilding and call the virtual Refresh while executing, with
 * derived charts supplying the chart through GetChart. CreateCompositeSeries reads the property
 * list of the first data row, binds the first property as the X path, turns the remaining
 * properties into template-built sub-series and widens the xStart–xEnd span. Chart selections are
 * then published as three output dashboard parameters, read from the selected X range or the first
 * selected data point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;
using Velrania.Runtime;

namespace Velrania.Gallery
{
    /// <summary>
    /// GetChart returns null and Refresh does nothing here, so derived charts must override both
    /// for series building, delta strips and parameter output to have any effect.
    /// </summary>
    public class TimeChartBase : DrillThroughElement, ITimeContextElement
    {

        /// <summary>
        /// Predefined time unit sizes.
        /// </summary>
        public enum ChartTimeUnit
        {
            /// <summary>
            /// Auto is zero and each other member uses its own single bit, doubling from Decade up
            /// to Hour.
            /// </summary>
            Auto = 0x00,
            Decade = 0x01,
            Year = 0x02,
            Quarter = 0x04,
            Month = 0x08,
            Week = 0x10,
            Day = 0x20,
            Hour = 0x40
        }

        /// <summary>
        /// Loaded once by the static constructor; CreateCompositeSeries looks up a DataTemplate in
        /// it by series kind and loads one Series per value column.
        /// </summary>
        public static ResourceDictionary SeriesTemplates = null;
        /// <summary>
        /// Set by number format, Y-range and language changes ahead of Refresh; this class only
        /// sets it, leaving derived charts to act on it and clear it.
        /// </summary>
        protected bool needsSeriesRebuilding;
        /// <summary>
        /// Assigned in CreateViewModel; OnNumberFormatChanged pushes later format changes into it.
        /// </summary>
        protected ChartGalleryElementViewModel ViewModel;

        static TimeChartBase()
        {
            SeriesTemplates = Utils.LoadFromEmbeddedResources(typeof(ComparisonTimeChart), "SeriesTemplates") as ResourceDictionary;
        }

        /// <summary>
        /// Copies Title, SubTitle and NumberFormat at creation time; only NumberFormat is kept in
        /// sync afterwards.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            ViewModel = new ChartGalleryElementViewModel()
            {
                Title = Title,
                SubTitle = SubTitle,
                NumberFormat = NumberFormat
            };

            return ViewModel;
        }

        internal bool IsDisposed
        {
            get { return base.IsDisposed; }
        }

        /// <summary>
        /// Start at opposite extremes so the first TimeRange seen in CreateCompositeSeries replaces
        /// both; within this class the span only ever widens.
        /// </summary>
        protected DateTime xStart = DateTime.MaxValue;
        protected DateTime xEnd = DateTime.MinValue;
	
        // dynamic parameters
        DashboardParameter dataPointStartTimePar = new DashboardParameter("DataPointStartTime", GenericTableParameterKind.DateTime, "", "");
        /// <summary>
        /// These instances are reused: GetDashboardParameters restamps their owner fields on every
        /// call, and requested values are matched against them by Name.
        /// </summary>
        DashboardParameter dataPointEndTimePar = new DashboardParameter("DataPointEndTime", GenericTableParameterKind.DateTime, "", "");
        DashboardParameter seriesNamePar = new DashboardParameter("SeriesName", GenericTableParameterKind.String, "", "");

        public TimeChartBase()
        {
        }

        public virtual void Refresh()
        {
        }

        /// <summary>
        /// Stores the descriptor as the item's input, then reconnects through
        /// HandleDesignTimeSchemaItemChange, which ends in ConnectToDataProvider.
        /// </summary>
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            item.Input = descriptor;
            HandleDesignTimeSchemaItemChange(item);
        }

        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            ConnectToDataProvider(item);
        }

        #region Dependency properties

        /// <summary>
        /// Gets or sets a value (defined as <see cref="ChartTimeUnit" />) that indicates the unit of time
        /// that this <see cref="TimeChart" /> displays. This is a dependency property.
        /// </summary>
        [UIPropertyAttribute("Time Unit")]
        public ChartTimeUnit ChartUnit
        {
            get
            {
                return (ChartTimeUnit)GetValue(ChartUnitProperty);
            }

            set
            {
                SetValue(ChartUnitProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="ChartUnit" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ChartUnitProperty =
            DependencyProperty.Register("ChartUnit", typeof(ChartTimeUnit), typeof(TimeChartBase),
            new PropertyMetadata(ChartTimeUnit.Auto, OnChartUnitChanged));

        private static void OnChartUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeChartBase c = (TimeChartBase)o;
            // Redraws only in executing mode; at design time the new unit is just stored.
            if (c.RuntimeMode == RuntimeMode.Running)
                c.Refresh();
        }

        [UIPropertyAttribute("Number Format")]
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

        public static readonly DependencyProperty NumberFormatProperty =
            DependencyProperty.Register("NumberFormat", typeof(NumberFormat), typeof(TimeChartBase), new PropertyMetadata(NumberFormat.ThousandsNotation, OnNumberFormatChanged));

        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeChartBase c = (TimeChartBase)o;

            // Returns before ViewModel is touched once the element is disposed.
            if (c.IsDisposed)
                return;

            c.ViewModel.NumberFormat = (NumberFormat)e.NewValue;
            // Series carry the format in PopupValueFormat, set when CreateCompositeSeries builds
            // them, so they must be rebuilt for a new format to appear in popups.
            c.needsSeriesRebuilding = true;

            if (c.RuntimeMode == RuntimeMode.Running)
                c.Refresh();

            c.Refresh();
        }

        [UIPropertyAttribute("Adjust Y range to values")]
        public bool AdjustYRangeToValues
        {
            get { return (bool)GetValue(AdjustYRangeToValuesProperty); }
            set { SetValue(AdjustYRangeToValuesProperty, value); }
        }

        public static readonly DependencyProperty AdjustYRangeToValuesProperty =
            DependencyProperty.Register("AdjustYRangeToValues", typeof(bool), typeof(TimeChartBase),
            new PropertyMetadata(false, OnAdjustYRangeToValuesChanged));

        private static void OnAdjustYRangeToValuesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeChartBase c = (TimeChartBase)o;

            c.needsSeriesRebuilding = true;
            if (c.RuntimeMode == RuntimeMode.Running)
                c.Refresh();
        }
        

        /// <summary>
        /// Gets or sets the <see cref="SummaryChartDataDisplayMode" /> defining how the data source is organized.
        /// </summary>
        [UIPropertyAttribute("Data Structure")]
        public SummaryChartDataDisplayMode DisplayMode
        {
            get { return (SummaryChartDataDisplayMode)GetValue(DisplayModeProperty); }
            set { SetValue(DisplayModeProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="DisplayMode" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register("DisplayMode", typeof(SummaryChartDataDisplayMode), typeof(TimeChartBase),
            new PropertyMetadata(SummaryChartDataDisplayMode.ByColumns, OnDisplayModeChanged));

        private static void OnDisplayModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeChartBase c = (TimeChartBase)o;
            // ByRows makes the series set dynamic and ByColumns turns it off; the setter only acts
            // when the value actually flips.
            c.HasDynamicSeries = ((SummaryChartDataDisplayMode)e.NewValue) == SummaryChartDataDisplayMode.ByRows;
            
        }

        #endregion

        #region Data

        private bool hasDynamicSeries;

        /// <summary>
        /// Write-only: hands the value to every XDeltasStrip in the X axis area, and does nothing
        /// when GetChart yields no XYChart, as in this base class.
        /// </summary>
        public System.Collections.IEnumerable DeltaStripDataSource
        {
            set
            {
                XYChart chart = GetChart() as XYChart;

                if (chart != null)
                {
                    for (int i = 0; i < chart.XAxisArea.Count; i++)
                    {
                        var ds = chart.XAxisArea[i] as XDeltasStrip;

                        if (ds != null)
                        {
                            ds.DataSource = value;
                        }
                    }
                }
            }
        }

        protected bool HasDynamicSeries
        {
            get
            {
                return hasDynamicSeries;
            }
            set
            {
                // The change guard keeps repeated DisplayMode assignments from rebuilding the
                // schema and reconnecting.
                if (hasDynamicSeries != value)
                {
                    hasDynamicSeries = value;
                    PopulateGESchema();

                    // While the provider is deserializing, the schema is still rebuilt but the
                    // element is not reconnected.
                    if (DataProvider != null && !DataProvider.Deserializing)
                    {
                        ConnectToDataProvider();
                    }

                }
            }
        }


        protected override void OnLanguageChanged()
        {
            // Flags a series rebuild and refreshes only while executing; at design time language
            // changes are ignored here.
            if (RuntimeMode == RuntimeMode.Running)
            {
                needsSeriesRebuilding = true;
                Refresh();
            }
        }

        #endregion

        public virtual TimeContext TimeContext { get; set; }
        public virtual IList<SeriesDescriptor> SeriesDescriptors {set; get; }

        public virtual ChartBase GetChart()
        {
            return null;
        }

        /// <summary>
        /// Ignores the item and reconnects the whole element, unless it has been disposed.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            if (IsDisposed)
                return;

            ConnectToDataProvider();
        }

        protected CompositeSeries CreateCompositeSeries(IEnumerable dataSource, string seriesKind, CompositionKind compositionKind,
                                                        bool assignDataSourceToSeries, int seriesNumber)
        {
            // Returns null for a missing source or when no chart is available to bind to.
            if (dataSource == null || GetChart() == null)
                return null;

            // find first TimeRange and look into the template it corresponds to, in order to get a list of properties
            // which supposedly should hold the same type of data
            object first = null;
            // Only the first row is read, to learn its type; an empty source leaves first null, so
            // props stays null and the method returns null.
            foreach (object o in dataSource)
            {
                first = o;
                break;
            }

            GenericPropertyInfo[] props = null;
            // Rows of any other type leave props null, and no series is built.
            if (first is DynamicTypeTimeRangeItem)
            {
                props = (first as DynamicTypeTimeRangeItem).DynamicType.GetProperties();
            }
            else if (first is DynamicInstance)
            {
                props = (first as DynamicInstance).DynamicType.GetProperties();
            }

            if (props == null)
                return null;

            CompositeSeries compositeToFill = new CompositeSeries();

            compositeToFill.PopupValueFormat = this.NumberFormat;

            string key = seriesKind;
            compositeToFill.SubSeries.Clear();
            int propsCount = props.Length; //not sure if this is the best choice - maybe the count passed should be used but than we have to ensure count for every row has the same length
            // till 31 as a hard limit should be sufficient
            propsCount = Math.Min(31, propsCount);
            // Property 0 is the X value, and each later property becomes one sub-series. With 5
            // properties i runs 1 to 4, giving 4 sub-series; with 40 the cap of 31 stops i at 30,
            // giving 30.
            for (int i = 1; i < propsCount; ++i)
            {
                // A fresh Series is loaded from the template named by seriesKind for every column,
                // so sub-series share no state.
                Series s = (SeriesTemplates[key] as DataTemplate).LoadContent() as Series;
                s.PopupValueFormat = this.NumberFormat;

                s.Label = props[i].PropertyName;
                // The id joins label and seriesNumber, e.g. column Sales with seriesNumber 2 gives
                // Sales[2], which keeps ids apart across composites built from the same columns.
                s.Id = s.Label+"["+seriesNumber+"]";
                ((dynamic)s).YPath = props[i].PropertyName;
                // The YPath set just above through dynamic binding is what
                // GetDashboardParameterValue later returns as SeriesName.
                compositeToFill.SubSeries.Add(s);
            }

            compositeToFill.CompositionKind = compositionKind;
            // Either the composite binds to the data itself, or the data and X path go to the
            // chart instead; both use property 0 as the X path.
            if (assignDataSourceToSeries)
            {
                compositeToFill.XPath = props[0].PropertyName;
                compositeToFill.DataSource = dataSource;
            }
            else
            {
                GetChart().XPath = props[0].PropertyName;
                GetChart().DataSource = dataSource;
            }

            // A second pass over all rows widens xStart and xEnd with each row's TimeRange and
            // skips rows whose X value is not one; ranges 3–5 and 1–4 leave xStart at 1 and xEnd
            // at 5.
            foreach (object o in dataSource)
            {
                TimeRange t = props[0].GetValue(o) as TimeRange;
                if (t != null)
                {
                    if (xStart > t.Start)
                        xStart = t.Start;
                    if (xEnd < t.End)
                        xEnd = t.End;
                }
            }

            return compositeToFill;
        }

        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            // With initiator parameters the three output parameters are returned instead of the
            // base set, not in addition to it.
            if(!includeInitiatorParameters)
                return base.GetDashboardParameters(false);

            DashboardParameter[] pars = new DashboardParameter[] { 
                dataPointStartTimePar,
                dataPointEndTimePar,
                seriesNamePar,
            };

            foreach (DashboardParameter par in pars)
            {
                // The owner name falls back from Id to Name, and the description falls back from
                // Title to that owner name.
                par.ObjectName = !string.IsNullOrEmpty(Id) ? Id : this.Name;
                par.ObjectDescription = Title ?? par.ObjectName;
                par.ParameterSource = this;
                par.IsInputParameter = false;
                par.IsOutputParameter = true;
            }

            return pars;
        }

        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            if (dp == null || GetChart() == null)
                return null;

            // A selected X range takes priority for start and end times; a SeriesName request
            // always falls through to the first selected data point.
            TimeRange tr = GetChart().SelectedXCoordinate as TimeRange;
            if (tr != null)
            {
                if (dp.Name == dataPointStartTimePar.Name)
                    return tr.Start;
                else if (dp.Name == dataPointEndTimePar.Name)
                    return tr.End;
            }

            // With nothing selected, no parameter has a value.
            if (GetChart().SelectedDataPoints == null || GetChart().SelectedDataPoints.Count == 0)
                return null;

            return GetDashboardParameterValue(dp, GetChart().SelectedDataPoints[0]);
        }

        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            DataPoint dataPoint = dataContext as DataPoint;
            if (dp == null || dataPoint == null)
                return null;
            
            // Start and end come only from a TimeRange X value; for any other X, only SeriesName
            // can return something.
            if (dataPoint.X is TimeRange)
            {
                TimeRange range = dataPoint.X as TimeRange;

                if (dp.Name == dataPointStartTimePar.Name)
                    return range.Start;
                else if (dp.Name == dataPointEndTimePar.Name)
                    return range.End;
            }

            if (dp.Name == seriesNamePar.Name)
            {
                // YPath is read through dynamic binding; a series type without it throws at run
                // time, and the empty catch turns that into a null result.
                try
                {
                    dynamic series = dataPoint.Series;
                    return series.YPath;
                }
                catch { }
            }

            return null;
        }
    }

}
