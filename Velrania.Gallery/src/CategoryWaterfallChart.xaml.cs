/*
 * Turns a category-and-measure table into waterfall rows and draws them as floating range bars, a
 * dashed running-total line and a final total column. PopulateGESchema builds the dashboard schema
 * (category field, summed measure, optional numeric sort field), ConnectToDataProvider wires those
 * items to the DataSource and SortSource inputs, and Evaluate starts a redraw once the needed
 * inputs exist. Refresh only queues work on the dispatcher. DoRefresh then rebuilds the rows in
 * PrepareDataSource and the series in UpdateChart, against the XYChart found when the form factor
 * changes. Legend, input kind, orientation, total label and sort settings are saved as XML
 * attributes and read back.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Data;

using Velrania.Runtime;

namespace Velrania.Gallery
{
  public sealed partial class CategoryWaterfallChart : Velrania.Gallery.CategoryChartBase, global::Parts.ICanEvaluate
  {
    /// <summary>
    /// Chooses how PrepareDataSource reads each measure value: either as the step from the previous
    /// row, or as the running total reached at that row.
    /// </summary>
    public enum InputDataValues
    {
        InputContainsDeltaValues,
        InputContainsTotalValues
    }

    public class DataItem
    {
        public string X;
        public double Y;
    }

    /// <summary>
    /// Legend visibility defaults to hidden; a change only queues a legend re-layout, not a data
    /// refresh.
    /// </summary>
    public static readonly DependencyProperty ShowLegendProperty =
        DependencyProperty.Register("ShowLegend", typeof(bool), typeof(CategoryWaterfallChart),
        new PropertyMetadata(false, new PropertyChangedCallback(OnShowLegendChanged)));

    public static readonly DependencyProperty TypeOfInputDataProperty =
        DependencyProperty.Register("TypeOfInputData", typeof(InputDataValues), typeof(CategoryWaterfallChart),
        new PropertyMetadata(InputDataValues.InputContainsDeltaValues, new PropertyChangedCallback(OnTypeOfInputDataChanged)));

    /// <summary>
    /// Defaults to Horizontal; Vertical swaps the rise and fall colours in PrepareDataSource.
    /// </summary>
    public static readonly DependencyProperty ValueOrientationProperty =
        DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(CategoryWaterfallChart),
        new PropertyMetadata(ValueOrientation.Standard, new PropertyChangedCallback(OnValueOrientationChanged)));

    /// <summary>
    /// Label of the closing total column, defaulting to "Total".
    /// </summary>
    public static readonly DependencyProperty LastColumnLabelProperty =
        DependencyProperty.Register("LastColumnLabel", typeof(string), typeof(CategoryWaterfallChart),
        new PropertyMetadata("Total", new PropertyChangedCallback(OnLastColumnLabelChanged)));

    /// <summary>
    /// MainSeriesId also links the series descriptor created in PopulateGESchema to the main
    /// measure schema item.
    /// </summary>
    private const string XCoordinateId = "XCoordinate";
    private const string MainSeriesId = "MainSeries";
    private const string SortingItemId = "Sorting";

    /// <summary>
    /// Guards the one-time creation of the category and measure schema items, which are then reused
    /// on every schema rebuild.
    /// </summary>
    private bool schemaObjectsBuilt = false;
    private SeriesDescriptor mainSeriesDescriptor;
    private DashboardElementSchemaItem xCoordinateItem;
    private DashboardElementSchemaItem mainSeriesItem;
    private DashboardElementSchemaItem sortingItem;
    private Thickness vertMargins = new Thickness(60, 20, 20, 35);
    private Thickness horMargins = new Thickness(60, 20, 35, 20);
    /// <summary>
    /// Set the first time Evaluate finds usable input; HideChart shows the no-data panel only after
    /// that, so a chart that was never connected stays blank instead.
    /// </summary>
    private bool inputEverDefined = false;
    private Collection<object> WaterfallData = null;

    public CategoryWaterfallChart()
      : base()
    {
      InitializeComponent();
      this.SizeChanged += new SizeChangedEventHandler(ChartSizeChanged);          
      this.Loaded += new RoutedEventHandler(ChartLoaded);
    }

    /// <summary>
    /// Once a form factor has been chosen, places the legend for the loaded size and clears the
    /// pending legend flag so DoRefresh does not lay it out again.
    /// </summary>
    private void ChartLoaded(object sender, RoutedEventArgs e)
    {
      if (IsDisposed)
        return;
      if (FormFactor != null)
      {
        ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
        needLegendRefresh = false;
      }
    }

    /// <summary>
    /// Re-places the legend for the new size, using the same steps as the Loaded handler.
    /// </summary>
    private void ChartSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (IsDisposed)
          return;
        if ( FormFactor != null )
        {
            ChartHelper.HandleLegend(ShowLegend, FormFactor, e.NewSize);
            needLegendRefresh = false;
        }
    }

    /// <summary>
    /// Does nothing until a data provider is present. Builds the category and measure items once,
    /// then repopulates the schema and series descriptors on every call.
    /// </summary>
    public override void PopulateGESchema()
    {
      if (this.IsDisposed || this.DataProvider == null)
        return;

      const InputTableKind tableKind = InputTableKind.CategorialTable;

      if (!schemaObjectsBuilt)
      {
        mainSeriesDescriptor = new SeriesDescriptor() { SeriesSchemaItemId = MainSeriesId };

        xCoordinateItem = new DashboardElementSchemaItem() { Id = XCoordinateId, InputTableType = tableKind,
          InputFieldType = InputColumnKind.StringField, InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn, AggregationRule = AggregationKind.None,
          AvailableAggregationRules = AggregationKind.None, Input = this.SimulatedDataManager.SimulatedCategoryTableRegion,
          Description = "Category Coordinate" };

        mainSeriesItem = new DashboardElementSchemaItem() { Id = MainSeriesId, SharesTableWithLeadingItem = true, InputTableType = tableKind, 
          InputFieldType = InputColumnKind.NumericField, InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn, Input = this.SimulatedDataManager.SimulatedCategoryTableSales,
          AggregationRule = AggregationKind.Sum, AvailableAggregationRules = AggregationKind.All, 
          Description = "Main Series"};

        schemaObjectsBuilt = true;
      }

      SeriesDescriptors = new Collection<SeriesDescriptor>();
      SeriesDescriptors.Add(mainSeriesDescriptor);

      // The schema is emptied and refilled each time, so the sorting item is present only while
      // the sorter is numeric.
      Schema.Items.Clear();

      Schema.Add(xCoordinateItem);
      Schema.Add(mainSeriesItem);
      if (Sorter.IsNumeric)
      {
        if (sortingItem == null)
        {
          // Created lazily and kept afterwards; it reads the same input table as the main series
          // and is always summed.
          sortingItem = new DashboardElementSchemaItem() { Id = SortingItemId, InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
            InputFieldType = InputColumnKind.NumericField, InputTableType = tableKind, SharesTableWithLeadingItem = true, Input = mainSeriesItem.Input, AggregationRule = AggregationKind.Sum,
            AvailableAggregationRules = AggregationKind.None, 
            Description = "Sort by total value of fields"};
        }
        Schema.Add(sortingItem);
      }
    }


    public bool ShowLegend
    {
        get { return (bool)GetValue(ShowLegendProperty); }
        set { SetValue(ShowLegendProperty, value); }
    }

    private static void OnShowLegendChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        CategoryWaterfallChart That = (CategoryWaterfallChart)o;
        if (That.IsDisposed)
          return;
        That.RefreshLegend();
    }

    [UIProperty("Type of input data")]
    public InputDataValues TypeOfInputData
    {
        get { return (InputDataValues)GetValue(TypeOfInputDataProperty); }
        set { SetValue(TypeOfInputDataProperty, value); }
    }

    /// <summary>
    /// Outside User runtime mode the new value is only stored and no redraw is queued; the same
    /// holds for the orientation and label callbacks below.
    /// </summary>
    private static void OnTypeOfInputDataChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        CategoryWaterfallChart That = (CategoryWaterfallChart)o;
        if (That.RuntimeMode == global::Velrania.Runtime.RuntimeMode.Running)
        {
            That.Refresh();
        }
    }

    [UIProperty("Value Orientation")]
    public ValueOrientation ValueOrientation
    {
        get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
        set { SetValue(ValueOrientationProperty, value); }
    }

    private static void OnValueOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      CategoryWaterfallChart That = (CategoryWaterfallChart)o;
      if (That.RuntimeMode == global::Velrania.Runtime.RuntimeMode.Running)
      {
        That.Refresh();
      }
    }

    [UIProperty("Last Column Label")]
    public string LastColumnLabel
    {
        get { return (string)GetValue(LastColumnLabelProperty); }
        set { SetValue(LastColumnLabelProperty, value); }
    }

    private static void OnLastColumnLabelChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      CategoryWaterfallChart That = (CategoryWaterfallChart)o;
      if (That.RuntimeMode == global::Velrania.Runtime.RuntimeMode.Running)
      {
        That.Refresh();
      }
    }

    private Thickness InnerMargins 
    { 
        get; 
        set; 
    }
    
    #region Data Connectivity

    /// <summary>
    /// Relies on the items built in PopulateGESchema, so that must run first. The measure is
    /// aggregated per category, and the input names match the DataSource and SortSource properties
    /// below.
    /// </summary>
    public override void ConnectToDataProvider()
    {
      DefineInputProperty("DataSource", mainSeriesItem.AggregatedByCategoryFieldVE(xCoordinateItem));
      if ( Sorter.IsNumeric )
        DefineInputProperty("SortSource", sortingItem.AggregatedByCategoryFieldVE(xCoordinateItem));
    }

    /// <summary>
    /// Redraws only when DataSource is defined and, if sorting is numeric, SortSource is too, so
    /// the chart never draws with the sort input still missing.
    /// </summary>
    public void Evaluate()
    {
      if (IsInputDefined("DataSource"))
      {
          if (Sorter.IsNumeric && !IsInputDefined("SortSource"))
              return;
          inputEverDefined = true;
          Refresh();
      }
    }

    /// <summary>
    /// Builds one dynamic row per input row with the bar start (Y0), bar end (Y1), step (D) and
    /// colour, then appends the total column and hands the collection to the view model. Rows keep
    /// the order of DataSource.Rows.
    /// </summary>
    private void PrepareDataSource()
    {
        // Contains the columns
        string[] fields = new string[]
            {
                "X", "Y0", "Y1", "D", "Color"
            };
        // Types of the columns in the same order.
        DynamicType table = new DynamicType(fields, new Type[]
            {
                typeof(string), typeof(double), typeof(double),typeof(double), typeof(string)
            });

        // Displays how Y item input property will read X Value via Reflection (as a property)
        GenericPropertyInfo xInfo = new GenericPropertyInfo(xCoordinateItem.FieldNames[0]);
        GenericPropertyInfo yInfo = new GenericPropertyInfo(mainSeriesItem.FieldNames[0]);

        Collection<object> data = new Collection<object>();

        DashboardStyle dashboardStyle = this.DashboardStyle;
        Brush positiveValueBrush = dashboardStyle.PositiveValueBrush;
        Palette palette = dashboardStyle.Palette is string ? Palette.GetPalette((string)dashboardStyle.Palette) : (Palette)dashboardStyle.Palette;
        // find out which is positive, and which is negative colored
        ColorTable gaugeStops = palette.GaugesStops;
        // Neutral colour, used for the first bar and the closing total column.
        Color color = palette.GetColors("Charting", "DataPoints", 1)[0];        
        // Gauge stop 0 colours rises and stop 2 colours falls; the two are swapped below for
        // Vertical orientation.
        string positiveColor = ColorExt.ToString(gaugeStops[0]);
        string negativeColor = ColorExt.ToString(gaugeStops[2]);
        // switch to the other convention if the orientation is inverted
        if (ValueOrientation == ValueOrientation.Reversed)
        {
            string t = positiveColor;
            positiveColor = negativeColor;
            negativeColor = t;
        }

        // lastY carries the running total from row to row, so each bar spans from the previous
        // total to the new one.
        double currentYValue = 0;
        double lastY = 0;
        double delta;
        string category = "";
        
        if (DataSource != null)
        foreach (object row in DataSource.Rows)
        {
            dynamic dataItem = table.CreateInstance();
            // Add to the main list
            data.Add(dataItem);
            // X value
            
            category = (string)xInfo.GetValue(row);
            
            // Get Y source value
            double yValue = (double)yInfo.GetValue(row);

            // Example: delta input 10, -4, 6 gives bars 0→10, 10→6 and 6→12. Total input 10, 6, 12
            // gives the same bars, because each delta is taken as the difference from the previous
            // total.
            if (TypeOfInputData == InputDataValues.InputContainsTotalValues)
            {
                currentYValue = yValue;
                delta = currentYValue - lastY;
            }
            else
            {
                delta = yValue;
                currentYValue = lastY + delta;
            }
            
            dataItem.X = category;
            // Value
            dataItem.Y0 = lastY;
            dataItem.Y1 = currentYValue;
            dataItem.D = delta;
            // The first row starts the waterfall, so it gets the neutral colour whatever its sign.
            // Later rows use the rise colour only for a strictly positive delta, so a zero step
            // takes the fall colour.
            if (data.Count == 1)
            {
                dataItem.Color = ColorExt.ToString(color);
            }
            else
            {
                dataItem.Color = delta > 0 ? positiveColor : negativeColor;
            }

            lastY = currentYValue;
        }

        // add final column
        dynamic dataItem1 = table.CreateInstance();
        // The closing column spans from zero to the final running total. With no input rows it is
        // a zero-height column at 0.
        dataItem1.X = LastColumnLabel;
        dataItem1.Y0 = 0;
        dataItem1.Y1 = lastY;
        dataItem1.D = lastY;
        dataItem1.Color = ColorExt.ToString(color);
        data.Add(dataItem1);
        

        WaterfallData = data;

        ViewModel.ChartDataSource = data;
    }

    #endregion

    #region Rendering

    public override ChartBase GetChart()
    {
        return CurrentXYChart;
    }

    /// <summary>
    /// Coalesces legend requests, so only one DoRefreshLegend is queued until it runs.
    /// </summary>
    private bool refreshLegendScheduled = false;
    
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
        return;
      refreshLegendScheduled = false;
      ChartHelper.HandleLegend(ShowLegend, FormFactor, new Size(ActualWidth, ActualHeight));
    }

    private bool refreshScheduled = false;
    
    /// <summary>
    /// Coalesces redraw requests. Many calls in one dispatcher turn (property changes, size
    /// changes, Evaluate) lead to a single DoRefresh.
    /// </summary>
    public override void Refresh()
    {
      if (!refreshScheduled)
      {
          refreshScheduled = true;
          DispatcherQueue.Current.QueueMethod(this.DoRefresh);
      }
    }

    /// <summary>
    /// Clears the flag before working so that later requests can queue again. Does nothing until a
    /// form factor has supplied an XYChart.
    /// </summary>
    private void DoRefresh()
    {
      if (IsDisposed)
        return;
      refreshScheduled = false;
      XYChart xyChart = this.GetChart() as XYChart;
      if (xyChart != null)
      {
        PrepareDataSource();
        UpdateChart();
        // A form factor change sets this flag, so the legend is re-laid out after the new chart
        // has its series.
        if (needLegendRefresh)
            RefreshLegend();
        needLegendRefresh = false;
      }
    }

    public GenericTable DataSource
    {
        get;
        set;
    }

    public GenericTable SortSource
    {
        get;
        set;
    }

    /// <summary>
    /// Rebuilds the series from scratch on each call. An empty DataSource hides the chart instead
    /// of drawing only the lone total column.
    /// </summary>
    private void UpdateChart()
    {
        XYChart xyChart = this.GetChart() as XYChart;
        if (xyChart == null)
            return;
        // The old composite series is removed first, so repeated refreshes do not stack series.
        xyChart.XYChartMainArea.Clear();
        if (Velrania.Runtime.Utils.IsNullOrEmpty(DataSource))
        {
            this.HideChart(true);
        }
        else
        {
            this.HideChart(false);
            // Main composite series
            CompositeSeries composite = new CompositeSeries();
            xyChart.XYChartMainArea.Add(composite);

            // The basic set of deltas to display as columns
            BarSeriesRange deltaSeries = new BarSeriesRange();
            deltaSeries.Label = this.xCoordinateItem.FieldNames[0];
            deltaSeries.Id = this.xCoordinateItem.FieldNames[0];
            xyChart.XPath = "X";
            // Each bar floats from the previous total (Y0) to the new one (Y1), so its length is
            // the delta; its colour comes from the row's Color field.
            deltaSeries.FromPath = "Y0";
            deltaSeries.ColorPath = "Color";
            deltaSeries.ToPath = "Y1";

            composite.SubSeries.Add(deltaSeries);

            // The total series (runner, above columns)
            LineSeries totalSeries = new LineSeries();
            totalSeries.Label = "Total";
            totalSeries.Id = this.xCoordinateItem.FieldNames[0] + "Total";
            // The dashed line passes through every row's Y1, tracing the running total up to and
            // including the total column.
            totalSeries.YPath = "Y1";
            totalSeries.MarkerVisible = false;
            totalSeries.Color = ((SolidColorBrush)xyChart.Appearance.AxisAnnotationFontBrush).Color;
            totalSeries.StrokeThickness = 1;
            totalSeries.DashStyle = LineDashStyle.Dash;
            totalSeries.LineKind = LineKind.TreatMissingPointsAsBreaks;
            
            composite.SubSeries.Add(totalSeries);

            // Let Axis UseReferenceValue be false if Adjust Y Auto Range is selected, so the Numeric axis range is adjusted to values
            foreach (Axis axis in xyChart.Axes)
                axis.UseReferenceValue = !this.AdjustYRangeToValues;
        }        
    }

    /// <summary>
    /// Toggles between the chart host and the no-data panel. If the host element cannot be found,
    /// nothing changes.
    /// </summary>
    private void HideChart(bool toHide)
    {
        MultiFormFactorContentControl mffcc = FindName("MyMFFCC") as MultiFormFactorContentControl;
        if (mffcc == null)
            return;
        if (toHide)
        {
          // In User runtime mode the current visibility is left as it is when there is no data.
          if (RuntimeMode == global::Velrania.Runtime.RuntimeMode.Running)
            return;
          NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
          mffcc.Visibility = Visibility.Collapsed;
        }
        else
        {
          NoData.Visibility = Visibility.Collapsed;
          mffcc.Visibility = Visibility.Visible;
        }
    }

    private FormFactor FormFactor;
    private XYChart CurrentXYChart;
    bool needLegendRefresh = false;

    /// <summary>
    /// Caches the new form factor and the first XYChart inside it; GetChart returns that chart.
    /// Then it marks the legend for re-layout and queues a redraw into the new chart.
    /// </summary>
    private void MFFCC_FormFactorChanged(object sender, EventArgs e)
    {
      if (IsDisposed)
        return;
      this.FormFactor = ((FormFactorChangedEventArgs)e).NewFormFactor;
      this.CurrentXYChart = Velrania.Runtime.Utils.GetFirstDescendantOfType(this.FormFactor.Content as DependencyObject, typeof(XYChart)) as XYChart;
      this.needLegendRefresh = true;
      this.Refresh();
    }

    #endregion Rendering

    #region Serialization

    /// <summary>
    /// Values are written in their ToString form, so DeserializeProperties can parse them back with
    /// TryParse.
    /// </summary>
    protected override void SerializeProperties(System.Xml.XmlElement rootNode)
    {
      if (IsDisposed)
        return;
      base.SerializeProperties(rootNode);
      rootNode.SetAttribute("NumberFormat", this.NumberFormat.ToString());
      rootNode.SetAttribute("ShowLegend", this.ShowLegend.ToString());
      rootNode.SetAttribute("Sorting", this.Sorting.ToString());
      rootNode.SetAttribute("AdjustYRangeToValues", this.AdjustYRangeToValues.ToString());
      rootNode.SetAttribute("TypeOfInputData", this.TypeOfInputData.ToString());
      rootNode.SetAttribute("ValueOrientation", this.ValueOrientation.ToString());
      rootNode.SetAttribute("LastColumnLabel", this.LastColumnLabel);
    }

    /// <summary>
    /// Each attribute is applied only if it parses, so a missing or malformed attribute keeps the
    /// current value. Setting a property fires its change callback, which can queue a refresh in
    /// User mode.
    /// </summary>
    protected override void DeserializeProperties(System.Xml.XmlElement rootNode)
    {
      if (IsDisposed)
        return;
      base.DeserializeProperties(rootNode);
      string attr0 = rootNode.GetAttribute("NumberFormat");
      NumberFormat r0;
      if (Enum.TryParse<NumberFormat>(attr0, out r0))
        this.NumberFormat = r0;
      string attr1 = rootNode.GetAttribute("ShowLegend");
      bool r1;
      if (bool.TryParse(attr1, out r1))
        this.ShowLegend = r1;
      string attr2 = rootNode.GetAttribute("Sorting");
      SeriesSorter.SortingKind r2;
      if (Enum.TryParse<SeriesSorter.SortingKind>(attr2, out r2))
        this.Sorting = r2;
      string attr3 = rootNode.GetAttribute("AdjustYRangeToValues");
      bool r3;
      if (bool.TryParse(attr3, out r3))
        this.AdjustYRangeToValues = r3;
      string attr4 = rootNode.GetAttribute("TypeOfInputData");
      InputDataValues r4;
      if (Enum.TryParse<InputDataValues>(attr4, out r4))
        this.TypeOfInputData = r4;
      string attr5 = rootNode.GetAttribute("ValueOrientation");
      ValueOrientation r5;
      if ( Enum.TryParse<ValueOrientation>(attr5, out r5))
        this.ValueOrientation = r5;
      // An empty or missing label attribute keeps the current label rather than blanking the total
      // column's name.
      string attr6 = rootNode.GetAttribute("LastColumnLabel");
      if ( !String.IsNullOrEmpty(attr6))
        this.LastColumnLabel = attr6;
    }
    #endregion Serialization

    /// <summary>
    /// Resizing the inner chart queues a full redraw through the coalescing Refresh.
    /// </summary>
    private void ThisXYChart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      needsSeriesRebuilding = true;
      Refresh();
    }

  }
}
