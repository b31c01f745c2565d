/*
 * Base for dashboard chart tiles that publishes two output parameters to linked dashboard
 * elements: the selected X value and the series name. It also carries a number format. Changing
 * the format or the language pushes the new state into the view model and calls Refresh, which
 * derived charts override to redraw. Parameter values are read from the chart returned by
 * GetChart, so a derived class must override it for linking to work, because the base returns
 * null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;
using System.Windows.Documents;

namespace Velrania.Gallery
{
    public class SummaryChartBase : DrillThroughElement
    {
        /// <summary>
        /// Created by CreateViewModel. OnNumberFormatChanged writes the new format into it, so it
        /// must exist before the format changes.
        /// </summary>
        protected ChartGalleryElementViewModel ViewModel;
        #region Fields

        /// <summary>
        /// Defaults to the NumberFormat value cast from 4, and each change goes through
        /// OnNumberFormatChanged.
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register("NumberFormat", typeof (NumberFormat),
                                                                                                      typeof (SummaryChartBase),
                                                                                                      new PropertyMetadata(
                                                                                                          (NumberFormat) 4,
                                                                                                          OnNumberFormatChanged));


        #endregion Fields

        /// <summary>
        /// Parameter objects kept for the tile's lifetime and returned again on each
        /// GetDashboardParameters call. Their Name values are what GetDashboardParameterValue
        /// matches against.
        /// </summary>
        DashboardParameter selectedDataPointPar = new DashboardParameter("SelectedDataPoint", Data.GenericTableParameterKind.String, "", "");
        DashboardParameter seriesNamePar = new DashboardParameter("SeriesName", Data.GenericTableParameterKind.String, "", "");

        #region Construction and Disposal

        public SummaryChartBase()
        {
        }

        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            ViewModel = new ChartGalleryElementViewModel
            {
                Title = this.Title,
                SubTitle = this.SubTitle,
                NumberFormat = this.NumberFormat
            };

            return ViewModel;
        }

        /// <summary>
        /// Gives code in this assembly the base disposal flag; the change callback uses it to skip
        /// disposed tiles.
        /// </summary>
        internal bool IsDisposed
        {
            get { return base.IsDisposed; }
        }

        #endregion Construction and Disposal

        #region Properties

        public Collection<SeriesDescriptor> SeriesDescriptors { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Does nothing here. Derived charts override it to redraw, and it is called after
        /// number-format and language changes.
        /// </summary>
        public virtual void Refresh()
        {
        }

        #endregion Methods

        #region Dependency Properties

        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat) GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }

        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var chart = (SummaryChartBase) o;
            if (chart.IsDisposed)
                return;

            chart.ViewModel.NumberFormat = (NumberFormat) e.NewValue;
            chart.Refresh();
        }

        #endregion

        /// <summary>
        /// Redraws only while the dashboard runs, so language changes in other modes leave the
        /// chart as it is.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            if (RuntimeMode == RuntimeMode.Running)
            {
                Refresh();
            }
        }


        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            ConnectToDataProvider();
        }

        protected override void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
        }

        /// <summary>
        /// Stores the descriptor as the schema item's input, then reconnects to the data provider
        /// with that input.
        /// </summary>
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            item.Input = descriptor;
            ConnectToDataProvider();
        }

        /// <summary>
        /// Returns null here, which makes GetDashboardParameterValue return null; derived charts
        /// return their chart.
        /// </summary>
        public virtual ChartBase GetChart()
        {
            return null;
        }

        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            if (!includeInitiatorParameters)
                return base.GetDashboardParameters(false);

            // Both parameters are refilled on every call and marked as output only. ObjectName
            // falls back to Name when Id is empty, and ObjectDescription falls back to that name
            // when Title is null.
            DashboardParameter[] par = {selectedDataPointPar, seriesNamePar};

            foreach (DashboardParameter dp in par)
            {
                dp.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
                dp.ObjectDescription = Title ?? dp.ObjectName;
                dp.ParameterSource = this;
                dp.IsInputParameter = false;
                dp.IsOutputParameter = true;
            }

            return par;
        }

        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            ChartBase ch = GetChart();
            if (dp == null || ch == null)
                return null;

            // The selected data point comes from the chart's selected X coordinate and is an empty
            // string when nothing is selected. Other parameters need a selected point and yield
            // null without one.
            if (dp.Name == selectedDataPointPar.Name)
            {
                if (ch.SelectedXCoordinate != null)
                    return ch.SelectedXCoordinate.ToString();
                return "";
            }

            if (ch.SelectedDataPoints == null || ch.SelectedDataPoints.Count == 0)
                return null;
            
            return GetDashboardParameterValue(dp, ch.SelectedDataPoints[0]);
        }

        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            // Only a DataPoint context yields a value; anything else returns null.
            DataPoint dp1 = dataContext as DataPoint;

            if (dp == null || dp1 == null)
                return null;

            object xValue = dp1.X;

            if (dp.Name == selectedDataPointPar.Name)
            {
                return xValue.ToString();
            }

            if (dp.Name == seriesNamePar.Name)
            {
                // The series is read dynamically for its YPath. A series without that member
                // throws at run time, and the exception is swallowed, so the result is null.
                try
                {
                    dynamic s = dp1.Series;
                    return s.YPath;
                }
                catch { }
            }
                
            return null;
        }

    }
}
