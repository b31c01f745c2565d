/*
 * Extends the summary chart base with sorting, X-axis annotation kind, Y-range adjustment and
 * percentage-total settings. Each is a dependency property whose change callback refreshes the
 * chart while it runs. Resizing stores the new size, reapplies the bar template choice in
 * SetXAnnotationStyle and refreshes outside design mode. Sorting, annotation kind and percentage
 * totals are written to and read back from XML attributes. ReformatDataSource turns rows with X,
 * Value and an optional ComparisonValue into colored SummaryDataItem objects, each carrying a
 * percentage of the total and a font size derived from the tile height. It also pads the chart's
 * right side to fit the percentage labels.
 */
using ComponentArt.Win.DataVisualization.Charting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Gallery
{
    public class TotalsChartBase : SummaryChartBase
    {
        #region Constructors
        public TotalsChartBase()
            : base()
        {
            // Hooked in the constructor, so every resize, including the first layout, records the
            // size and restyles the bars.
            SizeChanged += SummaryChartBase_SizeChanged;
        }
        #endregion Constructors

        #region Control Lifecycle
        private void SummaryChartBase_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            actualSize = e.NewSize;
            // Runs in every mode except design, unlike the property callbacks, which refresh only
            // in run mode.
            if(RuntimeMode != RuntimeMode.DesignSurfaceView)
            {
                SetXAnnotationStyle();
                Refresh();
            }
        }
        #endregion Control Lifecycle

        #region Dependency Properties

        public static readonly DependencyProperty XAxisAnnotationKindProperty =
            DependencyProperty.Register("XAxisAnnotationKind", typeof(XAxisAnnotationKind), typeof(TotalsChartBase), new PropertyMetadata(XAxisAnnotationKind.Auto, OnXAxisAnnotationKindChanged));

        public static readonly DependencyProperty SortingProperty =
            DependencyProperty.Register("Sorting", typeof(SeriesSorter.SortingKind), typeof(TotalsChartBase), new PropertyMetadata(SeriesSorter.SortingKind.NumericDescending, OnSortingChanged));

        public static readonly DependencyProperty AdjustYRangeToValuesProperty =
            DependencyProperty.Register("AdjustYRangeToValues", typeof(bool), typeof(TotalsChartBase), new PropertyMetadata(false, OnAdjustYRangeToValuesChanged));

        public static readonly DependencyProperty ShowPercentageTotalsProperty =
            DependencyProperty.Register("ShowPercentageTotals", typeof(bool), typeof(TotalsChartBase), new PropertyMetadata(true, OnShowPercentageTotalsChanged));

        #endregion Dependency Properties

        #region Design-time Properties and Methods

        public XAxisAnnotationKind XAxisAnnotationKind
        {
            get
            {
                return (XAxisAnnotationKind)this.GetValue(XAxisAnnotationKindProperty);
            }
            set
            {
                this.SetValue(XAxisAnnotationKindProperty, value);
            }
        }

        static void OnXAxisAnnotationKindChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (TotalsChartBase)o;
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.SetXAnnotationStyle();
                ch.Refresh();
            }
        }

        [UIProperty("Data Points Sorting")]
        public SeriesSorter.SortingKind Sorting
        {
            get
            {
                return (SeriesSorter.SortingKind)this.GetValue(SortingProperty);
            }
            set
            {
                this.SetValue(SortingProperty, value);
            }
        }

        static void OnSortingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (TotalsChartBase)o;
            // The sorter is updated in every mode so it is current for the next refresh. WPF calls
            // this only when the value actually changes, so the sorter keeps its own kind until
            // Sorting is set to a different value.
            ch.Sorter.Kind = (SeriesSorter.SortingKind)e.NewValue;
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        [UIProperty("Adjust Y range to values")]
        public bool AdjustYRangeToValues
        {
            get
            {
                return (bool)GetValue(AdjustYRangeToValuesProperty);
            }
            set
            {
                SetValue(AdjustYRangeToValuesProperty, value);
            }
        }

        static void OnAdjustYRangeToValuesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (TotalsChartBase)o;
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        [UIProperty("Show percentage totals")]
        public bool ShowPercentageTotals
        {
            get
            {
                return (bool)GetValue(ShowPercentageTotalsProperty);
            }
            set
            {
                SetValue(ShowPercentageTotalsProperty, value);
            }
        }

        static void OnShowPercentageTotalsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var ch = (TotalsChartBase)o;
            if (ch.RuntimeMode == RuntimeMode.Running)
            {
                ch.Refresh();
            }
        }

        protected void SetXAnnotationStyle()
        {
            bool longAnn = false;
            // Without a chart, or with its default axis annotations hidden, the plain Bar template
            // is used and the X axis area is left untouched.
            if (CurrentXYChart == null || !CurrentXYChart.DefaultAxisAnnotationsVisible)
            {
                BarTemplateName = "Bar";
                return;
            }
            else
            {
                // With longAnn false, the HorizontalAnnotatedBar template is chosen and every
                // element in the chart's X axis area is collapsed.
                BarTemplateName = longAnn ? "Bar" : "HorizontalAnnotatedBar";
            }
            Visibility visibility = longAnn ? Visibility.Visible : Visibility.Collapsed;
            foreach(FrameworkElement el in CurrentXYChart.XAxisArea)
            {
                el.Visibility = visibility;
            }
        }

        /// <summary>
        /// True unless annotations are set to run along the bar.
        /// </summary>
        protected virtual bool IsStandardAnnotation()
        {
            return this.XAxisAnnotationKind != XAxisAnnotationKind.AlongTheBar;
        }

        /// <summary>
        /// Reads as Bar until a template has been chosen.
        /// </summary>
        protected string BarTemplateName
        {
            get
            {
                if (barTemplateName == null)
                {
                    barTemplateName = "Bar";
                }

                return barTemplateName;
            }
            private set { barTemplateName = value; }
        }

        /// <summary>
        /// Chart whose axis annotations SetXAnnotationStyle inspects; when it is null, the Bar
        /// template is used.
        /// </summary>
        protected ComponentArt.Win.DataVisualization.Charting.XYChart CurrentXYChart;
        protected string barTemplateName;

        #endregion Design-time properties and method

        #region Serialization and Deserialization

        protected override void SerializeProperties(XmlElement rootNode)
        {
            // A disposed tile writes nothing, not even the base properties.
            if (IsDisposed)
                return;

            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("XAxisAnnotationKind", XAxisAnnotationKind.ToString());
            rootNode.SetAttribute("Sorting", Sorting.ToString());
            rootNode.SetAttribute("ShowPercentageTotals", ShowPercentageTotals.ToString());
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.DeserializeProperties(rootNode);
            XAxisAnnotationKind parsedXAnnKind;
            // Each attribute is applied only if it parses, so missing or malformed values keep the
            // current setting. Assigning a property runs its change callback, so a parsed Sorting
            // also updates the sorter.
            if (Enum.TryParse<XAxisAnnotationKind>(rootNode.GetAttribute("XAxisAnnotationKind"), out parsedXAnnKind))
            {
                this.XAxisAnnotationKind = parsedXAnnKind;
            }
            SeriesSorter.SortingKind parsedSorting;
            if (Enum.TryParse<SeriesSorter.SortingKind>(rootNode.GetAttribute("Sorting"), out parsedSorting))
            {
                this.Sorting = parsedSorting;
            }
            Boolean parsedBoolean;
            if (Boolean.TryParse(rootNode.GetAttribute("ShowPercentageTotals"), out parsedBoolean))
            {
                this.ShowPercentageTotals = parsedBoolean;
            }
        }
        #endregion Serialization and Deserialization


        #region Methods

        /// <summary>
        /// Enumerates src twice, once for the total and count and once to build items, so src must
        /// be re-enumerable and yield the same rows each time. Value and ComparisonValue must hold
        /// boxed doubles because they are cast directly.
        /// </summary>
        protected IEnumerable ReformatDataSource(IEnumerable src, bool hasComparisonValue)
        {
            List<object> items = new List<object>();

            GenericPropertyInfo xProp = new GenericPropertyInfo("X");
            GenericPropertyInfo valProp = new GenericPropertyInfo("Value");
            GenericPropertyInfo comparisonvalProp = new GenericPropertyInfo("ComparisonValue");
            double totalVal = 0;
            int itemsCount = 0;

            foreach (var x in src)
            {
                totalVal += (double)valProp.GetValue(x);
                itemsCount++;
            }

            // One data-point color is requested from the dashboard style's palette for each row.
            Color[] colors = ((ComponentArt.Win.DataVisualization.Common.Palette)base.DashboardStyle.Palette).GetColors("Charting", "DataPoints", itemsCount);

            // Font size follows the space per row. With a height of 400 and 5 rows, 400 / 5 - 15 =
            // 65, then floor(65 * 0.3) = 19, and the cap of 24 leaves 19.
            double barHeight = itemsCount > 0 ? this.RenderSize.Height / itemsCount - 15 : 0;
            int fsize = (int)Math.Floor(barHeight * 0.3);
            fsize = Math.Max(1, Math.Min(24, fsize));

            SummaryDataItem it;
            itemsCount = 0;
            foreach (var x in src)
            {
                it = new SummaryDataItem();
                items.Add(it);
                it.X = xProp.GetValue(x).ToString();
                it.Value = (double)valProp.GetValue(x);
                if (hasComparisonValue)
                {
                    it.ComparisonValue = (double)comparisonvalProp.GetValue(x);
                }

                // A zero total leaves every percentage blank instead of dividing by zero.
                if (totalVal == 0)
                {
                    it.Percent = "";
                }
                else
                {
                    double pr = it.Value / totalVal * 100;
                    // Shares under 10 percent keep one decimal and larger ones are rounded. For
                    // example, 30 of 400 gives 7.5% and 120 of 400 gives 30%.
                    if (pr < 10)
                    {
                        it.Percent = pr.ToString("0.0") + "%";
                    }
                    else
                    {
                        it.Percent = pr.ToString("0") + "%";
                    }
                }

                it.FontSize = fsize;

                // The modulo reuses palette colors from the start if there are fewer colors than
                // rows.
                it.Color = colors[itemsCount % (colors.Length)];
                itemsCount++;
            }

            // Right padding reserves about three font sizes for the percentage labels, expressed
            // as a percentage of the width. For example, fsize 19 on a 570-wide tile gives 3 * 19
            // / 570 * 100 = 10, and with totals hidden it is 0. GetChart must return an XYChart
            // here.
            double p = this.ShowPercentageTotals && this.RenderSize.Width > 0 ? 3 * fsize / this.RenderSize.Width * 100 : 0;
            (GetChart() as XYChart).CoordinatesPaddingPercentage = new Thickness(0, 0, p, 0);

            return items;
        }

        /// <summary>
        /// Compares by character count, not rendered width. The stored text is replaced only by a
        /// longer one, so it can only grow across calls and across data sources.
        /// </summary>
        protected void FindTheLongestXAnnotation(GenericTable dataSource)
        {
            if (dataSource == null || dataSource.Rows == null)
                return;

            GenericPropertyInfo xProp = new GenericPropertyInfo("X");
            string xValue;
            foreach (var x in dataSource.Rows)
            {
                xValue = xProp.GetValue(x).ToString();
                if (xValue.Length > theLongestAnnotation.Length)
                {
                    theLongestAnnotation = xValue;
                }
            }
        }

        /// <summary>
        /// Measures the stored longest annotation as a TextBlock with font size 14 and unlimited
        /// space, so the result is the width of one unwrapped line.
        /// </summary>
        private double TheWidestAnnotation()
        {
            TextBlock text = new TextBlock { FontSize = 14, Text = theLongestAnnotation };
            text.Measure(new Size(double.MaxValue, double.MaxValue));

            return text.DesiredSize.Width;
        }

        /// <summary>
        /// Latest size reported by SizeChanged.
        /// </summary>
        private Size actualSize = new Size();
        private string theLongestAnnotation = "";
        private double annotationStyleTreshold = 0.33;

        #endregion Methods

        #region Properties

        /// <summary>
        /// Sorting helper whose Kind follows the Sorting property.
        /// </summary>
        protected SeriesSorter Sorter = new SeriesSorter();

        #endregion Properties
    }
}
