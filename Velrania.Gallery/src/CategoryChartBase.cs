/*
 * Turns a generic table into a chart's composite series: one sub-series per value field, each
 * loaded from a style template and given the number format, labels and bar span, with rows sorted
 * and bound either to the series or to the chart from GetChart. Changes to number format, Y-range
 * adjustment or language set needsSeriesRebuilding and call Refresh in interactive mode, and
 * derived types override Refresh and GetChart to do the drawing. A sorting change also rebuilds
 * the schema and reconnects to the data provider. Two output parameters, SelectedDataPoint and
 * SeriesName, publish the chosen X value and the plotted field name to other tiles.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using ComponentArt.Win.DataVisualization.Mapping;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.DataGrids;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Runtime;
using Velrania.Data;
using UIPropertyAttribute = Velrania.Runtime.UIPropertyAttribute;

namespace Velrania.Gallery
{
    /// <summary>
    /// Represents the base class of dashboard elements which display category chart in a dashboard view. 
    /// </summary>
    public class CategoryChartBase : DrillThroughElement
    {
        /// <summary>
        /// Needs series rebuilding.
        /// </summary>
        protected bool needsSeriesRebuilding;

        /// <summary>
        /// Assigned in CreateViewModel; OnNumberFormatChanged writes to it, so it must exist before
        /// NumberFormat changes on a live element.
        /// </summary>
        protected ChartGalleryElementViewModel ViewModel;

        /// <summary>
        /// Shared by every CreateCompositeSeries call; its Kind follows the Sorting property, and
        /// its FieldName is set to the X field when sorting is not numeric.
        /// </summary>
        protected SeriesSorter Sorter = new SeriesSorter();

        #region Dependency properties

        #region NumberFormat
        /// <summary>
        /// Gets or sets the number format used to render data point tooltips
        /// </summary>
        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }
        public static readonly DependencyProperty NumberFormatProperty =
            DependencyProperty.Register("NumberFormat", typeof(NumberFormat), typeof(CategoryChartBase), new PropertyMetadata(NumberFormat.Auto, OnNumberFormatChanged));
        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChartBase chart = (CategoryChartBase)o;
            if (chart.IsDisposed) return;
            // The view model is updated in every runtime mode, but series are rebuilt only when
            // running interactively, because the format is copied into each sub-series only when
            // it is created.
            chart.ViewModel.NumberFormat = (NumberFormat)e.NewValue;
            if (chart.RuntimeMode == RuntimeMode.Running)
            {
                chart.needsSeriesRebuilding = true;
                chart.Refresh();
            }
        }
        #endregion

        #region Sorting
        /// <summary>
        /// Gets or sets the criteria used to sort data points
        /// </summary>
        [UIProperty("Data Points Sorting")]
        public SeriesSorter.SortingKind Sorting
        {
            get { return (SeriesSorter.SortingKind)GetValue(SortingProperty); }
            set { SetValue(SortingProperty, value); }
        }
        
        public static readonly DependencyProperty SortingProperty =
            DependencyProperty.Register("Sorting", typeof(SeriesSorter.SortingKind), typeof(CategoryChartBase), new PropertyMetadata(SeriesSorter.SortingKind.None, OnSortingChanged));
        private static void OnSortingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChartBase chart = (CategoryChartBase)o;
            // The sorter is updated before the schema is rebuilt and the provider reconnected, so
            // data that arrives afterwards is sorted by the new kind.
            chart.Sorter.Kind = (SeriesSorter.SortingKind)e.NewValue;

            // The schema is rebuilt in every runtime mode; reconnecting and refreshing happen only
            // in interactive mode.
            chart.PopulateGESchema();
            if (chart.RuntimeMode == RuntimeMode.Running)
            {
                chart.ConnectToDataProvider();
                chart.Refresh();
            }
        }
        #endregion

        /// <summary>
        /// Adjust the Y range to values so the visible part of the values is occupying most of the Y axis height and it is aligned by top and bottom
        /// </summary>
        [UIProperty("Adjust Y range to values")]
        public bool AdjustYRangeToValues
        {
            get { return (bool)GetValue(AdjustYRangeToValuesProperty); }
            set { SetValue(AdjustYRangeToValuesProperty, value); }
        }
        public static readonly DependencyProperty AdjustYRangeToValuesProperty =
            DependencyProperty.Register("AdjustYRangeToValues", typeof(bool), typeof(CategoryChartBase), new PropertyMetadata(false, OnAdjustYRangeToValuesChanged));
        private static void OnAdjustYRangeToValuesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CategoryChartBase c = (CategoryChartBase)o;
            // Like NumberFormat, this only marks the series for rebuilding and refreshes, and does
            // nothing outside interactive mode.
            if (c.RuntimeMode == RuntimeMode.Running)
            {
                c.needsSeriesRebuilding = true;
                c.Refresh();
            }
        }
        #endregion

        /// <summary>
        /// Gets the series descriptors.
        /// </summary>
        /// <value>
        /// The series descriptors.
        /// </value>
        public System.Collections.ObjectModel.Collection<SeriesDescriptor> SeriesDescriptors { get; set; }

        #region Data and Series
        /// <summary>
        /// Determines whether the data source holds fewer than two items.
        /// </summary>
        /// <param name="dataSource">data source</param>
        /// <returns><c>true</c> if the data source has less than two items</returns>
        protected bool HasLessThan2Points(IEnumerable dataSource)
        {
            // Advances at most twice, so the whole source is never enumerated: an empty source
            // returns true at the first MoveNext, a single item at the second, and two or more
            // items return false.
            IEnumerator enumerator = dataSource.GetEnumerator();
            if (!enumerator.MoveNext()) return true;
            if (!enumerator.MoveNext()) return true;
            return false;
        }

        /// <summary>
        /// Creates a composite series from generic table
        /// </summary>
        /// <param name="dataSource">generic table</param>
        /// <param name="descr">series descriptor</param>
        /// <param name="fieldnames">field names</param>
        /// <param name="assignDatasourceToSeries">if set to <c>true</c> the data is assigned to series as opposed to chart.</param>
        /// <param name="xCoordName">Name of the x coord.</param>
        /// <returns>
        /// composite series with subseries created based on the generic table
        /// </returns>
        protected CompositeSeries CreateCompositeSeries(GenericTable dataSource, SeriesDescriptor descr, string xCoordName, IList<string> fieldnames, bool assignDatasourceToSeries, int seriesNumber)
        {
            // Returns null when there is no table or no chart from GetChart, so callers must
            // handle a null series.
            if (dataSource == null || GetChart() == null) return null;
            CompositeSeries series = new CompositeSeries();
            // Sub-series get a continuous palette unless the descriptor asks to reuse the main
            // series colors.
            series.ContinuousPalette = !descr.ReuseMainSeriesColors;
            series.CompositionKind = descr.CompositionKind;
            // Only these two bar styles change the relative bar span; any other style keeps the
            // CompositeSeries defaults.
            if (descr.SeriesStyle == "BarThickRight")
            {
                series.BarRelativeBegin = ChartSeriesConstant.ThickBarStart;
                series.BarRelativeEnd = ChartSeriesConstant.ThickBarEnd;
            }
            else if (descr.SeriesStyle == "BarThinLeft")
            {
                series.BarRelativeBegin = ChartSeriesConstant.ThinBarStart;
                series.BarRelativeEnd = ChartSeriesConstant.ThinBarEnd;
            }
            // Checked once before the loop because every sub-series draws from the same rows.
            bool lessThan2DataPoints = HasLessThan2Points(dataSource);

            foreach (string s in fieldnames)
            {
                string baseSeriesStyle = descr.SeriesStyle;
                // With zero or one rows an Area style switches to the SinglePointArea template: a
                // one-row table draws with SinglePointArea, a three-row table with Area.
                if (lessThan2DataPoints && baseSeriesStyle == "Area")
                    baseSeriesStyle = "SinglePointArea";
                // Each field gets a fresh instance loaded from the DataTemplate keyed by the style
                // string, so the style must name a template in that collection.
                SeriesBase subSeries = (TimeChartBase.SeriesTemplates[baseSeriesStyle] as DataTemplate).LoadContent() as SeriesBase;
                subSeries.PopupValueFormat = NumberFormat;
                subSeries.Label = s;
                // The id joins the field name and series number, so the same field in two
                // composite series stays distinct, e.g. Sales[0] and Sales[1].
                subSeries.Id = s + "[" + seriesNumber + "]";
                ((dynamic)subSeries).YPath = s;
                if (descr.ShowPointsAnnotation)
                {
                    subSeries.ShowPointAnnotations = true;
                    // One annotation per sub-series, placed at relative coordinates 0.5 and 1.0
                    // and centered horizontally with top alignment.
                    DataPointAnnotation a = new DataPointAnnotation()
                    {
                        RelativeX = 0.5,
                        RelativeY = 1.0,
                        VerticalAlignment = VerticalAlignment.Top,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    subSeries.DataPointAnnotations.Add(a);
                }
                series.SubSeries.Add(subSeries);
            }
            // For numeric sorting the sorter keeps the FieldName it already has; otherwise it
            // sorts on the X field.
            if (!Sorter.IsNumeric)
                Sorter.FieldName = xCoordName;
            // The rows are sorted once, and the same sorted sequence feeds every sub-series
            // through the shared XPath.
            System.Collections.IEnumerable sortedData = Sorter.Sort(dataSource.Rows);
            // When the data goes to the series, the chart's own data source is left alone, so
            // several composite series can carry different tables; otherwise each call overwrites
            // the chart's XPath and data source.
            if (assignDatasourceToSeries)
            {
                series.XPath = xCoordName;
                series.DataSource = sortedData;
            }
            else
            {
                GetChart().XPath = xCoordName;
                GetChart().DataSource = sortedData;
            }
            return series;
        }
        #endregion

        #region Runtime
        /// <summary>
        /// handles the change in language
        /// </summary>
        protected override void OnLanguageChanged()
        {
            // Treated like a number format change: flag a rebuild and refresh, only in interactive
            // mode.
            if (RuntimeMode == RuntimeMode.Running)
            {
                needsSeriesRebuilding = true;
                Refresh();
            }
        }

        public override void ConnectToDataProvider()
        {
            // Skips reconnecting once disposed, which also covers the Sorting callback and
            // design-time handlers that call this.
            if (IsDisposed) return;
            base.ConnectToDataProvider();
        }
        /// <summary>
        /// The per-item overload and schema item changes do nothing here, so only the whole-element
        /// overload connects.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
        }
        protected override void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
        }
        /// <summary>
        /// Refreshes the element content
        /// </summary>
        public virtual void Refresh()
        {
        }
        /// <summary>
        /// Gets the chart.
        /// </summary>
        /// <returns></returns>
        public virtual ChartBase GetChart()
        {
            // Returns null here, so CreateCompositeSeries and the parameter getters return null
            // unless a derived type supplies its chart.
            return null;
        }

        #endregion

        #region Design-time support

        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            // Any design-time schema change causes a full reconnect.
            ConnectToDataProvider();
        }
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            // The descriptor is stored on the item before reconnecting, so the new connection uses
            // it.
            item.Input = descriptor;
            ConnectToDataProvider();
        }

        #endregion Design-time support

        // select data point: Parameter-SelectedDataPoint
        DashboardParameter selectedDataPointPar = new DashboardParameter("SelectedDataPoint", GenericTableParameterKind.String, "", "");

        /// <summary>
        /// Both parameters are created once per element and reused; GetDashboardParameters rewrites
        /// their owner fields on each call.
        /// </summary>
        DashboardParameter seriesNamePar = new DashboardParameter("SeriesName", GenericTableParameterKind.String, "", "");

        public override System.Collections.Generic.IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            // Without initiator parameters only the base list is returned; with them only these
            // two output parameters are returned, not the base ones.
            if (!includeInitiatorParameters) return base.GetDashboardParameters(false);
            DashboardParameter[] pars = new DashboardParameter[] { selectedDataPointPar, seriesNamePar };
            foreach (DashboardParameter dp in pars)
            {
                // The owner name falls back from Id to Name, and the description falls back from
                // Title to that owner name.
                dp.ObjectName = !String.IsNullOrEmpty(this.Id) ? this.Id : this.Name;
                dp.ObjectDescription = Title != null ? this.Title : dp.ObjectName;
                dp.ParameterSource = this;
                dp.IsInputParameter = false;
                dp.IsOutputParameter = true;
            }
            return pars;
        }
        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            if (dp == null || GetChart() == null) return null;
            // A selected X coordinate decides SelectedDataPoint even when no point is selected;
            // otherwise the first selected point answers either parameter.
            if (dp.Name == selectedDataPointPar.Name && GetChart().SelectedXCoordinate != null)
                return GetChart().SelectedXCoordinate.ToString();
            if (GetChart().SelectedDataPoints == null || GetChart().SelectedDataPoints.Count == 0) return null;
            return GetDashboardParameterValue(dp, GetChart().SelectedDataPoints[0]);
        }
        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            DataPoint dataPoint = dataContext as DataPoint;
            if (dp == null || dataPoint == null) return null;
            // Returns the point's X value as text.
            if (dp.Name == selectedDataPointPar.Name) return dataPoint.X.ToString();
            if (dp.Name == seriesNamePar.Name)
            {
                // The series name is the sub-series YPath, which is the table field it plots; if
                // the series has no YPath member, the dynamic call throws and null is returned.
                try
                {
                    object series = dataPoint.Series;
                    return ((dynamic)series).YPath;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Creates the view model binding.
        /// </summary>
        /// <returns></returns>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            // Kept in the field so the property callbacks can update it; its NumberFormat starts
            // from the current property value.
            ViewModel = new ChartGalleryElementViewModel()
            {
                Title = Title,
                SubTitle = SubTitle,
                NumberFormat = NumberFormat
            };
            return ViewModel;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        internal bool IsDisposed
        {
            // Exposes the base disposed flag to the rest of the assembly.
            get { return base.IsDisposed; }
        }
    }
}
