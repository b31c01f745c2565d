/*
 * Turns a tabular data source into a grid, and can add delta-gauge and trend-chart columns driven
 * by a second chart table. New data arrives through the Data and ChartData setters or
 * SetUIDescriptor, which reach ProcessItemChange. ProcessItemChange stores the sources and then
 * runs LoadChartData, LoadGridData and LoadGridView in that order. LoadGridData builds GridData,
 * one object array per row indexed by column-definition position, and LoadGridView rebuilds the
 * grid columns with bindings to those same indexes. ColumnDefinitions is the shared state: changes
 * to the collection reload data and view, while property changes only rebuild the view.
 * ColumnDefinitions is also written to and read from XML, and it maps selected-row cells to
 * drill-through parameters by column title.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Markup;
    using System.Windows.Media;

    using Velrania.Data;
    using Velrania.Runtime;
    using Velrania.Parts;
    using Velrania.Functions;
    using Velrania.ComputationParts.Velrania.ComputingPart;

    using ComponentArt.Win.DataVisualization;
    using ComponentArt.Win.DataVisualization.Charting;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.DataGrids;
    using ComponentArt.Win.DataVisualization.Data;
    using ComponentArt.Win.DataVisualization.Utils;

    using GridView = ComponentArt.Win.DataVisualization.DataGrids.GridView;
    using GridViewColumnHeader = ComponentArt.Win.DataVisualization.DataGrids.GridViewColumnHeader;


    /// <summary>
    /// Base class for all Grid-view based gallery elements
    /// </summary>
    public abstract class GridViewBaseGalleryElement
        : DrillThroughElement, global::Parts.ICanEvaluate, ITimeContextElement
    {

        #region Declarations

        /// <summary>
        /// The sanitized grid data that is ultimately bound to the GridView
        /// </summary>
        public List<object[]> GridData;

        /// <summary>
        /// The element's data source (if not DataProvider)
        /// </summary>
        protected IEnumerable DataSource;


        /// <summary>
        /// The element's chart data source (if not DataProvider)
        /// </summary>
        protected IEnumerable ChartDataSource;

        /// <summary>
        /// Columns to use for chart source drill through 
        /// </summary>
        public string[] ChartDataColumns { get; set; }
        /// <summary>
        /// Filled by LoadChartData with the labels of every column of the main data table; it is
        /// handed to chart column definitions created for simulated data.
        /// </summary>
        public string[] ChartSourceColumns { get; set; }
        /// <summary>
        /// Filled by LoadChartData with the labels of every column of the chart table, alongside
        /// ChartDataColumns, which holds only the chart table's numeric column labels.
        /// </summary>
        public string[] ChartDestinationColumns { get; set; }

        /// <summary>
        /// Defines a simulated data input
        /// </summary>
        protected string SimulatedDataInput;

        /// <summary>
        /// A collection of Grid View columns
        /// </summary>
        public ObservableCollection<GridViewColumnDefinition> ColumnDefinitions = new ObservableCollection<GridViewColumnDefinition>();

        /// <summary>
        /// Represents whether rows should be aggregated by category
        /// </summary>
        private bool _aggregateByCategory;

        /// <summary>
        /// Whether the dashboard is in playback mode
        /// </summary>
        private bool IsRunning;

        /// <summary>
        /// The inputs currently bound to the data and chart data
        /// </summary>
        private string DataInput;
        /// <summary>
        /// Recorded by ProcessItemChange for the chart item; DataInput above is compared with each
        /// new data input to decide whether the column definitions are reset.
        /// </summary>
        private string ChartDataInput;

        /// <summary>
        /// The time context of the element
        /// </summary>
        public TimeContext TimeContext { get; set; }

        /// <summary>
        /// Represents whether rows should be aggregated by time
        /// </summary>
        [UIProperty("Aggregate by Time")]
        public bool AggregateByTime { get; set; }

        /// <summary>
        /// Represents whether rows should be aggregated by a field
        /// </summary>
        [UIProperty("Aggregate by a Field")]
        public bool AggregateByCategory
        {
            get { return _aggregateByCategory; }
            set
            {
                // The schema is repopulated only on a real change, so assigning the same value
                // again, as DeserializeProperties may do, does no extra work.
                if (_aggregateByCategory != value)
                {
                    _aggregateByCategory = value;
                    PopulateGESchema();
                }
            }
        }

        /// <summary>
        /// Grid based elements could have the ability to display lead row numbers
        /// </summary>
        private DataGridRowNumberVisibility _rowNumbers = DataGridRowNumberVisibility.Auto;
        /// <summary>
        /// Read by LoadGridView: Auto shows selector cells only when the columns leave room, Show
        /// forces them on, and any other value hides them. The setter does not refresh the grid, so
        /// a new value takes effect on the next LoadGridView call.
        /// </summary>
        [UIProperty("Row Numbers")]
        public DataGridRowNumberVisibility RowNumbers
        {
            get
            {
                return _rowNumbers;
            }
            set
            {
                if (_rowNumbers != value)
                {
                    _rowNumbers = value;
                }
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Called when the Grid view has loaded
        /// </summary>
        protected void GridView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire after the element has been disposed, so nothing is touched in that
            // case.
            if (IsDisposed) return;

            // Update the grid visual
            SetColours();

            // Update the contents of the grid
            LoadGridView();
        }

        /// <summary>
        /// Called when the runtime mode of the dashboard changes
        /// </summary>
        protected override void OnRuntimeModeChanged(RuntimeMode oldMode, RuntimeMode newMode)
        {
            // Guards against work after disposal, before the base class is notified.
            if (IsDisposed) return;

            base.OnRuntimeModeChanged(oldMode, newMode);

            // The row cap in LoadGridData depends on IsRunning (50 rows outside playback, up to
            // 100000 in playback), so data is reloaded only when playback starts or stops, not on
            // every mode change.
            var oldIsRunning = IsRunning;
            // Any mode other than Playback counts as not running.
            IsRunning = newMode == RuntimeMode.Running;
            if (oldIsRunning != IsRunning)
                LoadGridData();
        }

        /// <summary>
        /// Called when the dashboard style has changed
        /// </summary>
        protected override void OnDashboardStyleChanged()
        {
            if (IsDisposed) return;

            // The base class runs first so DashboardStyle is current before SetColours reads it.
            base.OnDashboardStyleChanged();

            // Update the grid visual
            SetColours();
        }

        /// <summary>
        /// Called when the language of the dashboard changes
        /// </summary>
        protected override void OnLanguageChanged()
        {
            // Only the view is rebuilt: headers are recreated from definition titles, while the
            // cached GridData rows are reused unchanged.
            if (IsDisposed) return;

            // Clean up labels and updates the column headers
            LoadGridView();
        }

        /// <summary>
        /// Used to set the visual look of the grid
        /// </summary>
        private void SetColours()
        {
            // The grid is located in the visual tree on each call, so this does nothing until the
            // element's template has produced a GridView.
            var gv = GetGridView();
            if (gv != null)
            {
                // Without a dashboard style the light variant is used; with one, the Accent flag
                // chooses between the accent panel variant and the normal panel variant.
                var variant = ThemeVariant.Light;
                if (DashboardStyle != null)
                    variant = Accent ? DashboardStyle.AccentPanelVariant : DashboardStyle.PanelVariant;

                // Dark text on light panels and white text on dark panels; the header style below
                // repeats the same choice.
                gv.Foreground = variant == ThemeVariant.Light ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White);
                // The first data-point colour of the grid's effective palette becomes the header
                // underline colour, with white used when no palette is set.
                var baseColor = gv.EffectivePalette == null ? Colors.White : gv.EffectivePalette.GetColors("Charting", "DataPoints", 1)[0];

                // define the style for the header
                var style = new Style(typeof(GridViewColumnHeader));
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)));
                // Only the bottom edge gets a 2-pixel border, so each header shows as an underline
                // in the palette colour.
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 2)));
                style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(baseColor)));
                style.Setters.Add(new Setter(Control.ForegroundProperty, variant == ThemeVariant.Light ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White)));
                style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 35.0));
                style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
                // A new style object replaces the previous header style on each call, so repeated
                // theme changes do not stack setters.
                gv.ColumnHeaderStyle = style;
                gv.FontSize = 12.0;
            }
        }

        /// <summary>
        /// A utility method to pull out the underlying Grid view
        /// </summary>
        private GridView GetGridView()
        {
            // A breadth-first walk returns the shallowest GridView under this element; the first
            // match wins and null means none exists yet.
            foreach (var c in ComponentArt.Win.DataVisualization.Utils.Visual.WalkVisualTreeBreadthFirst(this))
            {
                if (c is GridView)
                    return (c as GridView);
            }
            return null;
        }


        /// <summary>
        /// We need to sanitized the data coming in from the gallery element into what will eventually be bind to the
        /// ComponentArt GridView which is an array of object[] for each row. This is for performance reasons.
        /// </summary>
        private void LoadGridData()
        {
            // The handler is detached while default definitions are generated, so the Add and
            // Insert calls below do not re-enter LoadGridData through
            // ColumnDefinitions_CollectionChanged; it is reattached at the end.
            ColumnDefinitions.CollectionChanged -= ColumnDefinitions_CollectionChanged;
            // Only a GenericTable source produces rows; with any other source, GridData keeps its
            // previous value but is still rebound below.
            var gv = DataSource as GenericTable;

            if (gv != null)
            {
                // Defaults are generated only when no definitions exist, on first load or after a
                // clear, so a deserialized or user-edited layout is kept.
                if (ColumnDefinitions.Count == 0)
                {
                    // Add normal text-based columns for all table columns
                    foreach (var column in gv.Columns)
                    {
                        // Each table column maps to a text definition by value type: DateTime
                        // becomes Date, bool becomes Boolean, and decimal, double or int become
                        // Number with a default aggregation. Any other type, a long for example,
                        // becomes Text with no format and no aggregation.
                        ColumnDefinitions.Add(new GridViewTextColumnDefinition
                        {
                            Title = column.Label,
                            ValueColumn = column.Name,
                            ColumnType = (column.ValueType == typeof(DateTime) ? "Date" :
                                          (column.ValueType == typeof(bool) ? "Boolean" :
                                          (column.ValueType == typeof(decimal) || column.ValueType == typeof(double) || column.ValueType == typeof(int) ? "Number" :
                                          "Text"))),
                            StringFormat = (column.ValueType == typeof(DateTime) ? "YYYY/MM/DD" :
                                            (column.ValueType == typeof(bool) ? "Yes or No" :
                                            (column.ValueType == typeof(decimal) || column.ValueType == typeof(double) || column.ValueType == typeof(int) ? NumberFormat.KeepNumber.ToString() :
                                             null))),
                            AggregationType = (column.ValueType == typeof(decimal) || column.ValueType == typeof(double) || column.ValueType == typeof(int) ? DataGridAggregationTypes.All.FirstOrDefault() : null),
                            IsVisible = true,
                        });
                    }

                    // If it's the simulated data, do some more stuff
                    if (Schema[dataName].Input == SimulatedDataInput)
                    {
                        // Filter just what we need
                        string[] columnNames = { "Date", "Category", "FilterKey", "Metric1", "Comparison1" };
                        // At this point every definition was just created as a text definition, so
                        // the typed foreach cast holds; all columns except the five listed names
                        // are hidden rather than removed.
                        foreach (GridViewTextColumnDefinition cd in ColumnDefinitions)
                        {
                            if (!columnNames.Contains(cd.ValueColumn)) cd.IsVisible = false;
                        }

                        // Add another visual for the indicator and a chart
                        if (this is IndicatorDataGrid)
                        {
                            // The gauge column is inserted at index 1, just after the first
                            // column. Data arrays are built later from the final order, so the
                            // shifted indexes still line up with the data. NumericColumns takes
                            // the titles of the Number-typed text columns.
                            ColumnDefinitions.Insert(1, new GridViewGaugeColumnDefinition
                            {
                                Title = "Metric1 Delta",
                                ValueColumn = "Metric1",
                                TargetColumn = "Comparison1",
                                ColumnType = "Delta Background",
                                NumericColumns = ColumnDefinitions.Where(x => x.ColumnType == "Number").Select(x => x.Title).ToArray(),
                                IsVisible = true,
                            });
                        }

                        // Add another visual for the indicator and a chart
                        if (this is ChartDataGrid)
                        {
                            // The trend column is also placed at index 1. Its source and
                            // destination both use FilterKey, so each grid row charts the
                            // chart-table rows whose FilterKey equals that row's FilterKey.
                            ColumnDefinitions.Insert(1, new GridViewChartColumnDefinition
                            {
                                Title = "Metric1 Trend",
                                SourceColumn = "FilterKey",
                                SourceColumns = ChartSourceColumns,
                                DestinationColumn = "FilterKey",
                                DestinationColumns = ChartDestinationColumns,
                                DataColumn = "Metric1",
                                DataColumns = ChartDataColumns,
                                ColumnType = "Column",
                                IsVisible = true,
                            });
                        }
                    }
                }

                // With no definitions at all, GridData becomes null below and the grid is emptied.
                if (ColumnDefinitions.Count > 0)
                {
                    Palette palette;
                    // Gauge brushes come from the dashboard palette, or from the named fallback
                    // palette when no style is set.
                    if (DashboardStyle != null)
                        palette = DashboardStyle.Palette as Palette;
                    else
                        palette = Palette.GetPalette("VibrantA");

                    // Convert to a collection of GenericObjects for data binding
                    var rows = gv.GenericRows().Take(IsRunning ? 100000 : 50);

                    // The rows are copied into a list once, so they are enumerated a single time
                    // and can be indexed in every column pass. The preceding Take caps them at 50
                    // outside playback and at 100000 during playback.
                    var genericRows = new System.Collections.Generic.List<GenericTableRow>(rows);

                    // Every row array is as wide as ColumnDefinitions, hidden columns included, so
                    // the cell at index i always belongs to definition i and matches the "[i]"
                    // binding path built in LoadGridView.
                    var data = new List<object[]>();
                    for (var r = 0; r < genericRows.Count; r++)
                        data.Add(new object[ColumnDefinitions.Count]);

                    for (var i = 0; i < ColumnDefinitions.Count; i++)
                    {
                        var cd = ColumnDefinitions[i];
                        // DesiredWidth only grows: it keeps the larger of its previous value and
                        // the measured title, so columns never shrink across reloads.
                        cd.DesiredWidth = Math.Max(cd.DesiredWidth, MeasureString(cd.Title));

                        if (cd is GridViewTextColumnDefinition)
                        {
                            var field = (cd as GridViewTextColumnDefinition).ValueColumn;
                            var format = (cd as GridViewTextColumnDefinition).StringFormat;
                            // If the named field is not in the table, the cells of this column
                            // stay null.
                            var column = gv.GetColumnByName(field);
                            if (column != null)
                            {
                                var cs = new GridViewFormatConverter();
                                for (var j = 0; j < genericRows.Count; j++)
                                {
                                    var value = genericRows[j].GetValue(column);
                                    data[j][i] = value;

                                    // Only the first 50 rows affect width. Formatted strings of 10
                                    // characters or fewer count as 0, which leaves short values to
                                    // the 80-pixel minimum in LoadGridView; for example, "12,345"
                                    // adds nothing while a 25-character label is measured.
                                    if (j < 50)
                                    {
                                        // Values go through the same format converter the text
                                        // column binding uses, so widths are measured on the
                                        // displayed text, not on the raw value.
                                        var str = value == null ? "" : cs.Convert(value, typeof(string), format, CultureInfo.CurrentCulture) as string;
                                        cd.DesiredWidth = Math.Max(cd.DesiredWidth, str.Length <= 10 ? 0 : MeasureString(str));
                                    }
                                }
                            }
                        }
                        else if (cd is GridViewGaugeColumnDefinition)
                        {
                            var field = (cd as GridViewGaugeColumnDefinition).ValueColumn;
                            var targetColumnName = (cd as GridViewGaugeColumnDefinition).TargetColumn;
                            // Only the exact text "Higher is Good" gives HigherIsPositive.
                            // Anything else, including the unset orientation of the gauge column
                            // generated for simulated data, gives HigherIsNegative.
                            var orn = (cd as GridViewGaugeColumnDefinition).ValueOrientation == "Higher is Good" ? ValueOrientation.Standard : ValueOrientation.Reversed;

                            // Three gauge colours are taken from the palette: index 0 for ahead of
                            // target, 1 for on target, and 2 for every other status.
                            var ahead = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[0]);
                            var onTarget = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[1]);
                            var bad = new SolidColorBrush(palette.GetColors("Gauges", "", 3)[2]);

                            (cd as GridViewGaugeColumnDefinition).NumericColumns = gv.NumericColumns.Select(x => x.Name).ToArray();

                            var column = gv.GetColumnByName(field);
                            var targetColumn = gv.GetColumnByName(targetColumnName);
                            // Both the value and target columns must exist; otherwise the cells of
                            // this column stay null.
                            if (column != null && targetColumn != null)
                            {
                                for (var j = 0; j < genericRows.Count; j++)
                                {
                                    var delta = new DeltaDataItem
                                    {
                                        Language = Language,
                                        NumberFormat = NumberFormat.Currency3,
                                        Value = Convert.ToDouble(genericRows[j].GetValue(column)),
                                        Comparison = Convert.ToDouble(genericRows[j].GetValue(targetColumn)),
                                        ValueOrientation = orn,
                                    };

                                    // Any status other than the two named ones, including behind
                                    // target, gets the third brush.
                                    switch (delta.GetStatus())
                                    {
                                        case DeltaGaugeStatus.AheadOfTarget: delta.Brush = ahead; break;
                                        case DeltaGaugeStatus.OnTarget: delta.Brush = onTarget; break;
                                        default: delta.Brush = bad; break;
                                    }

                                    // The cell holds the DeltaDataItem rather than a raw number;
                                    // the gauge cell template built by BuildColumnTemplate binds
                                    // to it.
                                    data[j][i] = delta;
                                }
                            }
                        }
                        else if (cd is GridViewChartColumnDefinition)
                        {
                            var field = (cd as GridViewChartColumnDefinition).DataColumn;
                            var sourceField = (cd as GridViewChartColumnDefinition).SourceColumn;
                            var destField = (cd as GridViewChartColumnDefinition).DestinationColumn;
                            var chartGenericTable = ChartDataSource as GenericTable;
                            // Chart cells stay null when the chart source is missing, is not a
                            // GenericTable, or is the shared empty table.
                            if (chartGenericTable != null && chartGenericTable != GenericTable.Empty)
                            {
                                var genericDataColumn = chartGenericTable.GetColumnByName(field);
                                // The source column is looked up in the grid's own table and the
                                // destination column in the chart table; a grid row's points are
                                // the chart rows whose destination value equals that row's source
                                // value.
                                var genericSourceColumn = gv.GetColumnByName(sourceField); //chart custom source uses Category in chart datasource for source column value grouping
                                var genericDestColumn = chartGenericTable.GetColumnByName(destField); //chart custom source stores table column name clicked on in custom source column on chart datasource
                                // All three columns must resolve; otherwise every chart cell stays
                                // null.
                                if (genericDataColumn != null && genericSourceColumn != null && genericDestColumn != null)
                                {
                                    for (var j = 0; j < genericRows.Count; j++)
                                    {
                                        // Each grid row scans the whole chart table, so the cost
                                        // is rows times chart rows; for example, 50 rows against
                                        // 1000 chart rows gives 50000 comparisons. Rows with a
                                        // null destination value never match.
                                        var filteredChartItems = chartGenericTable.GenericRows().Where(x => x.GetValue(genericDestColumn) != null && x.GetValue(genericDestColumn).Equals(genericRows[j].GetValue(genericSourceColumn)));
                                        if (chartGenericTable.DateTimeColumn != null)
                                        {
                                            // With a date column, matching rows are grouped by
                                            // date and summed per date. The 30 latest dates are
                                            // kept and then put back in ascending order, so 40
                                            // distinct dates give the most recent 30, oldest
                                            // first.
                                            data[j][i] = filteredChartItems.GroupBy(x => x.GetValue(chartGenericTable.DateTimeColumn)).OrderByDescending(g => g.Key).Take(30).OrderBy(g => g.Key).Select(g => new GridViewChartColumnDataContext
                                            {
                                                Category = genericRows[j].GetValue(genericSourceColumn),
                                                Y = g.Sum(x => Convert.ToDouble(x.GetValue(genericDataColumn))),
                                                X = Convert.ToDateTime(g.Key)
                                            }).ToList();
                                        }
                                        else
                                        {
                                            // Without a date column, the first 30 matching rows
                                            // are used in table order, one point each, and their X
                                            // values are filled in below.
                                            var chartTableItems = filteredChartItems.Take(30).Select(x => new GridViewChartColumnDataContext
                                            {
                                                Category = genericRows[j].GetValue(genericSourceColumn),
                                                Y = Convert.ToDouble(x.GetValue(genericDataColumn))
                                            }).ToList();
                                            for (int index = 0; index < chartTableItems.Count; index++)
                                            {
                                                // X values are spaced one month apart and end one
                                                // month before the reference. With 3 items the
                                                // offsets are -3, -2 and -1 months from the
                                                // start-of-month of the effective date, or of now
                                                // when the time context has none.
                                                chartTableItems[index].X = (TimeContext.EffectiveDate ?? DateTime.Now).StartOfMonth().AddMonths(index - chartTableItems.Count);
                                            }
                                            data[j][i] = chartTableItems;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // GridData is replaced as a whole, so LoadGridView sees a new reference and
                    // rebinds.
                    GridData = data;
                }
                else
                {
                    GridData = null;
                }
            }

            // Remote-rendered elements still build GridData but never bind it to a local grid.
            if (!IsRemoteRendered)
            {
                var gridView = GetGridView();
                if (gridView != null)
                {
                    gridView.ItemsSource = GridData;
                }
            }
            ColumnDefinitions.CollectionChanged += ColumnDefinitions_CollectionChanged;
        }

        /// <summary>
        /// Used to update the grid view when new information has come
        /// </summary>
        protected virtual void LoadGridView()
        {
            var gv = GetGridView();
            if (gv != null)
            {
                // Row selection is enabled only when a drill-through target dashboard or URI is
                // set; otherwise clicking a row selects nothing.
                gv.SelectionMode =
                    string.IsNullOrEmpty(DrillThroughSchema.TargetDashboardName) && string.IsNullOrEmpty(DrillThroughSchema.TargetUri) ?
                    GridViewSelectionMode.None :
                    GridViewSelectionMode.Single;
                // Removing before adding keeps exactly one subscription, although LoadGridView
                // runs many times on the same grid.
                gv.SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
                gv.SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

                // Grid columns are rebuilt from scratch on every call from the current
                // definitions.
                gv.Columns.Clear();

                if (ColumnDefinitions.Count > 0)
                {
                    for (var i = 0; i < ColumnDefinitions.Count; i++)
                    {
                        var cd = ColumnDefinitions[i];
                        // The same remove-then-add keeps one PropertyChanged subscription per
                        // definition across repeated calls.
                        cd.PropertyChanged -= ColumnDefinition_PropertyChanged;
                        cd.PropertyChanged += ColumnDefinition_PropertyChanged;

                        // Hidden definitions get no grid column but keep their position in the
                        // rows. If definition 0 is hidden, the first visible column binds to
                        // "[1]".
                        if (cd.IsVisible)
                        {
                            if (cd is GridViewTextColumnDefinition)
                            {
                                var format = (cd as GridViewTextColumnDefinition).StringFormat;
                                // Text columns are at least 80 pixels wide, otherwise DesiredWidth
                                // plus 10 pixels of padding. The converter is attached only when a
                                // format is set, so unformatted cells show the raw value's own
                                // text.
                                gv.Columns.Add(
                                    new GridViewTextColumn
                                    {
                                        Width = new GridLength(Math.Max(80, cd.DesiredWidth + 10)),
                                        Binding = new Binding
                                        {
                                            Path = new PropertyPath("[" + i + "]"),
                                            Converter = string.IsNullOrEmpty(format) ? null : new GridViewFormatConverter(),
                                            ConverterParameter = format,
                                        },
                                        Header = cd.Title,
                                    });
                            }
                            else if (cd is GridViewGaugeColumnDefinition)
                            {
                                // Indicator and arrow gauges need at least 60 pixels and other
                                // gauge types at least 120. Sorting is off because the cells hold
                                // DeltaDataItem objects rather than comparable values.
                                gv.Columns.Add(
                                    new GridViewTemplateColumn
                                    {
                                        AllowSorting = false,
                                        Width = new GridLength(Math.Max(cd.ColumnType == "Delta Indicator" || cd.ColumnType == "Delta Arrow" ? 60 : 120, cd.DesiredWidth + 10)),
                                        Binding = new Binding { Path = new PropertyPath("[" + i + "]") },
                                        Header = cd.Title,
                                        CellTemplate = BuildColumnTemplate(cd),
                                    });
                            }
                            else if (cd is GridViewChartColumnDefinition)
                            {
                                // Line and Area pick their own templates and any other type falls
                                // back to the column chart template. If the resource is not
                                // defined on this element, CellTemplate is left null.
                                string chartType = cd.ColumnType == "Line" ? "LineChartCellTemplate" : (cd.ColumnType == "Area" ? "AreaChartCellTemplate" : "ColumnChartCellTemplate");
                                gv.Columns.Add(
                                    new GridViewTemplateColumn
                                    {
                                        AllowSorting = false,
                                        Width = new GridLength(Math.Max(200, cd.DesiredWidth + 10)),
                                        Binding = new Binding { Path = new PropertyPath("[" + i + "]") },
                                        Header = cd.Title,
                                        CellTemplate = this.Resources.Contains(chartType) ? this.Resources[chartType] as DataTemplate : null,
                                    });
                            }
                        }
                    }
                }

                // show or hide the selector cells
                if (!IsRemoteRendered)
                {
                    // In Auto, row numbers appear only when the column widths total less than the
                    // grid width minus 50. For example, columns of 80 and 200 in a 400-pixel grid
                    // total 280, which is under 350, so they show.
                    if (RowNumbers == DataGridRowNumberVisibility.Auto)
                    {
                        // if there is space to show the row number column use, otherwise not
                        gv.ShowSelectorCells = gv.Columns.Sum(c => c.Width.Value) < gv.ActualWidth - 50;
                    }
                    else
                    {
                        // Any non-Auto value other than Show hides the selector cells.
                        gv.ShowSelectorCells = RowNumbers == DataGridRowNumberVisibility.Show;
                    }

                    // Only set the itemsource if this is a new binding
                    // We do this to work around a bug in the gridview's sorting and selection logic
                    if (gv.ItemsSource != GridData)
                    {
                        gv.ItemsSource = GridData;
                    }
                }
            }
        }

        /// <summary>
        /// Called when the selection changes in the grid
        /// </summary>
        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// A utility method to measure a sample string after laid out in a TextBlock
        /// </summary>
        private double MeasureString(string s)
        {
            // Null or empty text measures as 0, so a missing title does not widen a column.
            if (string.IsNullOrEmpty(s)) return 0;

            // Text is measured at font size 14 while the grid renders at 12, so measured widths
            // come out slightly larger than the rendered text.
            var textBlock = new TextBlock { Text = s, FontSize = 14 };
            // An infinite constraint lets the TextBlock report its natural single-line width
            // without wrapping.
            textBlock.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return textBlock.DesiredSize.Width;
        }

        /// <summary>
        /// A utility method to build a data template from inline Xaml based on a definition
        /// </summary>
        private DataTemplate BuildColumnTemplate(GridViewColumnDefinition cd)
        {
            // ColumnType selects the user control shown in gauge cells, and any unlisted type
            // shows FormattedNumber.
            var control = "FormattedNumber";
            if (cd.ColumnType == "Delta Indicator") control = "ScoreDeltaIndicator";
            else if (cd.ColumnType == "Delta Arrow") control = "ArrowDeltaIndicator";
            else if (cd.ColumnType == "Delta Foreground") control = "DeltaForeground";
            else if (cd.ColumnType == "Delta Background") control = "DeltaBackground";
            else if (cd.ColumnType == "Progress Bar") control = "ProgressBar";

            // The template is assembled as XAML text holding one control from the user-controls
            // namespace, with no bindings of its own, so the control receives the cell's data
            // context.
            var sb = new System.Text.StringBuilder();
            sb.Append("<DataTemplate \r\n");
            sb.Append("            xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n");
            sb.Append("            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n");
            sb.Append("            xmlns:uc='using:Velrania.Gallery.UserControls'\r\n");
            sb.Append("            xmlns:d='http://schemas.microsoft.com/expression/blend/2008'\r\n");
            sb.Append("            xmlns:mc='http://schemas.openxmlformats.org/markup-compatibility/2006'\r\n");
            sb.Append("            >");
            sb.Append("<uc:" + control + " />");
            sb.Append("</DataTemplate>");
            // WPF's XamlReader resolves CLR types only through the clr-namespace;assembly= form,
            // so the namespace mapping is rewritten before parsing.
            sb.Replace("using:Velrania.Gallery.UserControls", "clr-namespace:Velrania.Gallery.UserControls;assembly=Velrania.Gallery");
            // A new template is parsed on every call; malformed XAML or an unknown control name
            // makes XamlReader.Parse throw.
            return (DataTemplate)XamlReader.Parse(sb.ToString());
        }

        /// <summary>
        /// Called when the column definitions are reset
        /// </summary>
        private void ColumnDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection changes can still arrive after disposal, so they are ignored then.
            if (IsDisposed) return;

            // Update the grid
            // NOTE: We could optimize this code by detecting which column was changed and only change that part of the grid
            // However, loading the data and grid view is already pretty fast and it doesn't cause a big delay
            LoadGridData();
            // Data is rebuilt before the view because the new grid columns bind to indexes in the
            // freshly built GridData.
            LoadGridView();
        }

        /// <summary>
        /// Called when one of the columns definition changes
        /// </summary>
        private void ColumnDefinition_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property changes from definitions still subscribed after disposal are ignored.
            if (IsDisposed) return;

            // Hack to clean up invisible columns
            if (e.PropertyName == "IsVisible")
            {
                // A gauge or chart definition whose IsVisible changes, in either direction, is
                // removed from the collection. That fires ColumnDefinitions_CollectionChanged,
                // which reloads data and view; text definitions are only shown or hidden.
                if (sender is GridViewGaugeColumnDefinition) ColumnDefinitions.Remove(sender as GridViewColumnDefinition);
                else if (sender is GridViewChartColumnDefinition) ColumnDefinitions.Remove(sender as GridViewColumnDefinition);
            }

            // No need to reload the raw data, visually updating the grid is good enough
            LoadGridView();
        }

        /// <summary>
        /// Refreshes the option lists handed to chart column definitions: all labels of the main
        /// table, plus numeric and all labels of the chart table. A missing or column-less table
        /// leaves the previous lists in place.
        /// </summary>
        protected void LoadChartData()
        {
            var gv = DataSource as GenericTable;
            var cv = ChartDataSource as GenericTable;

            if (gv != null && gv.Columns != null && gv.Columns.Count > 0)
            {
                ChartSourceColumns = gv.Columns.Select(x => x.Label).ToArray();
            }
            if (cv != null && cv.Columns != null && cv.Columns.Count > 0)
            {
                ChartDataColumns = cv.NumericColumns.Select(x => x.Label).ToArray();
                ChartDestinationColumns = cv.Columns.Select(x => x.Label).ToArray();
            }
        }

        #endregion

        #region Data Provider logic
        /// <summary>
        /// Called when the element needs to start up the queries to connect to the database
        /// </summary>
        public override void ConnectToDataProvider()
        {
            var dataMapping = Schema[dataName];
            var aggregateMapping = Schema["AggregationField"];

            // The schema items are read above, before this check, so a disposed element returns
            // only after those lookups.
            if (IsDisposed) return;
            // Without aggregation, the filtered data table is bound directly, honouring the
            // mapping's default time navigation filter.
            if (!AggregateByCategory && !AggregateByTime)
            {
                DefineInputProperty(dataMapping.Id, dataMapping.FilteredTableVE(dataMapping.UsesDefaultTimeNavFilter));
            }
            else
            {
                var columns = new List<string>();
                var types = new List<AggregationKind>();
                string aggregationField = null;
                // With no aggregation field mapping, the field stays null and only time
                // aggregation can group the rows.
                if (aggregateMapping != null)
                {
                    aggregationField = aggregateMapping.FieldNames[0];
                }
                // Only visible text definitions with an aggregation type take part, and the column
                // and kind lists stay paired by index.
                foreach (var col in ColumnDefinitions)
                {
                    if (col.IsVisible)
                    {
                        var c = col as GridViewTextColumnDefinition;
                        if (c != null && !string.IsNullOrEmpty(c.AggregationType))
                        {
                            try
                            {
                                // Enum.Parse is case-sensitive and throws on an unknown name; that
                                // column is then skipped and never added to either list.
                                var type = (AggregationKind)Enum.Parse(typeof(AggregationKind), c.AggregationType);
                                columns.Add(c.ValueColumn);
                                types.Add(type);
                            }
                            catch { } // Ignore bad type conversions
                        }
                    }
                }
                // The filtered table expression is wrapped together with the time flag, the
                // grouping field, the paired column and kind lists, and the global time unit and
                // range.
                var exp = MultipleAggregations.Expression(dataMapping.FilteredTableVE(dataMapping.UsesDefaultTimeNavFilter), AggregateByTime, aggregationField, columns, types, SpecialExpression.GlobalTimeUnit(), SpecialExpression.GlobalTimeRange());
                DefineInputProperty(dataMapping.Id, exp);
            }

            // The chart input is defined only when a ChartData mapping exists, under the same Id
            // that chartDataName uses.
            var chartMapping = Schema[chartDataName];
            if (chartMapping != null)
            {
                DefineInputProperty("ChartData", chartMapping.GenericTableVE());
            }
        }
        #endregion

        #region IDashboardElement logic
        /// <summary>
        /// The physical data source for this element
        /// </summary>
        public object Data
        {
            get { return _data; }
            set
            {
                // Assigning data triggers a full reload through ProcessSchemaItemChange, even when
                // the same object is assigned again.
                _data = value;
                ProcessSchemaItemChange(Schema[dataName], _data);
            }
        }
        private object _data;

        public object ChartData
        {
            get { return _chartData; }
            set
            {
                // The chart setter follows the same path, so new chart data also rebuilds the grid
                // rows and columns.
                _chartData = value;
                ProcessSchemaItemChange(Schema[chartDataName], _chartData);
            }
        }
        private object _chartData;

        public void Evaluate()
        {
            // This methods before gets called before the Completed event is raised in the Runtime
            // Objects can use this method to ensure any pending actions occur before the runtime is complete, though usually not necessary
        }

        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            // The base class runs first so it can read the descriptor before the data items are
            // refreshed from it.
            base.SetUIDescriptor(item, descriptor);

            // You could override this method and perform any action when the runtime has read the value of a string UIProperty
            if (item == Schema[dataName] || item == Schema[chartDataName])
            {
                // For the data and chart items, the descriptor is resolved into a table by the
                // data provider; a null result leaves the current data untouched.
                if (DataProvider != null)
                {
                    var v = DataProvider.GetGenericTable(descriptor);
                    if (v != null) ProcessSchemaItemChange(item, v);
                }
            }
        }

        protected override void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
            if (IsDisposed) return;
            // Disposed elements ignore late schema changes.
            ProcessItemChange(schemaItem, newValue);
        }
        /// <summary>
        /// These Ids pick the schema items and tell ProcessItemChange which source a change belongs
        /// to.
        /// </summary>
        string dataName = "Data";
        string chartDataName = "ChartData";

        #endregion

        #region Serialization Logic
        private void ProcessItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
            // Column definitions are reset only when the data input changes from an earlier known
            // input. The first assignment, with DataInput still null, keeps definitions, such as
            // deserialized ones.
            var clearColumnDefinitions = false;
            if (schemaItem.Id == dataName)
            {
                clearColumnDefinitions = schemaItem.Input != DataInput && DataInput != null;
                //Turn off the warning, we need to use the composite interfaces.
#pragma warning disable 0618
                DataSource = newValue as IEnumerable;
#pragma warning restore 0618
                DataInput = schemaItem.Input;
            }
            else if (schemaItem.Id == chartDataName)
            {
#pragma warning disable 0618
                ChartDataSource = newValue as IEnumerable;
#pragma warning restore 0618
                ChartDataInput = schemaItem.Input;
            }

            // Once LoadGridData has run at least once, the collection handler is attached, so
            // Clear already reloads with the new source and regenerates default definitions before
            // the calls below run again.
            if (clearColumnDefinitions) ColumnDefinitions.Clear();
            // Chart option lists are refreshed first so chart definitions generated in
            // LoadGridData receive current lists, then data, then the view that binds to it.
            LoadChartData();
            LoadGridData();
            LoadGridView();
        }

        protected override void SerializeProperties(System.Xml.XmlElement rootNode)
        {
            if (IsDisposed) return;
            
            // Base properties are written first; the grid-specific attributes and the
            // ColumnDefinitions child are added to the same node.
            base.SerializeProperties(rootNode);

            // Write the boolean properties 
            rootNode.SetAttribute("AggregateByCategory", AggregateByCategory.ToString());
            rootNode.SetAttribute("AggregateByTime", AggregateByTime.ToString());
            rootNode.SetAttribute("RowNumbers", RowNumbers.ToString());
            // With no definitions, nothing is written and any existing ColumnDefinitions child is
            // left as it is.
            if (ColumnDefinitions != null && ColumnDefinitions.Count > 0)
            {
                // Write the columns
                foreach (var e in rootNode.GetElementsByTagName("ColumnDefinitions").Cast<System.Xml.XmlNode>().ToList())
                {
                    // An earlier ColumnDefinitions element is removed so repeated serialization
                    // into the same node leaves one copy.
                    e.ParentNode.RemoveChild(e);
                }
                var definitions = rootNode.OwnerDocument.CreateElement("ColumnDefinitions");
                foreach (var c in ColumnDefinitions)
                {
                    // The element name is the runtime type name. DeserializeProperties recognizes
                    // only the three definition type names, so other definition types are written
                    // but skipped on load.
                    var reflectionType = c.GetType().Name;
                    var column = rootNode.OwnerDocument.CreateElement(reflectionType);
                    if (c.Title != null)
                        column.SetAttribute("Title", c.Title);
                    if (c.ColumnType != null)
                        column.SetAttribute("ColumnType", c.ColumnType);
                    if (c.AggregationType != null)
                        column.SetAttribute("AggregationType", c.AggregationType);
                    // IsVisible is always written, while null text properties are omitted;
                    // DeserializeProperties reads an omitted text property back as an empty
                    // string.
                    column.SetAttribute("IsVisible", c.IsVisible.ToString());
                    switch (reflectionType)
                    {
                        case "GridViewTextColumnDefinition":
                            if ((c as GridViewTextColumnDefinition).ValueColumn != null)
                                column.SetAttribute("ValueColumn", (c as GridViewTextColumnDefinition).ValueColumn);
                            if ((c as GridViewTextColumnDefinition).StringFormat != null)
                                column.SetAttribute("StringFormat", (c as GridViewTextColumnDefinition).StringFormat);
                            break;
                        case "GridViewGaugeColumnDefinition":
                            if ((c as GridViewGaugeColumnDefinition).ValueColumn != null)
                                column.SetAttribute("ValueColumn", (c as GridViewGaugeColumnDefinition).ValueColumn);
                            if ((c as GridViewGaugeColumnDefinition).TargetColumn != null)
                                column.SetAttribute("TargetColumn", (c as GridViewGaugeColumnDefinition).TargetColumn);
                            if ((c as GridViewGaugeColumnDefinition).ValueOrientation != null)
                                column.SetAttribute("ValueOrientation", (c as GridViewGaugeColumnDefinition).ValueOrientation);
                            break;
                        case "GridViewChartColumnDefinition":
                            if ((c as GridViewChartColumnDefinition).DataColumn != null)
                                column.SetAttribute("DataColumn", (c as GridViewChartColumnDefinition).DataColumn);
                            if ((c as GridViewChartColumnDefinition).SourceColumn != null)
                                column.SetAttribute("SourceColumn", (c as GridViewChartColumnDefinition).SourceColumn);
                            if ((c as GridViewChartColumnDefinition).DestinationColumn != null)
                                column.SetAttribute("DestinationColumn", (c as GridViewChartColumnDefinition).DestinationColumn);
                            break;
                    }

                    definitions.AppendChild(column);
                }
                // The definitions element is appended after the base properties, so it follows
                // them in the node.
                rootNode.AppendChild(definitions);
            }
        }

        protected override void DeserializeProperties(System.Xml.XmlElement rootNode)
        {
            if (IsDisposed) return;
            
            // Base properties load first; the definitions are then cleared so the saved layout
            // fully replaces the current one.
            base.DeserializeProperties(rootNode);

            // Clear the column definitions
            ColumnDefinitions.Clear();

            // Load boolean property
            bool b;
            // Missing or unparsable attributes keep the current value; assigning
            // AggregateByCategory can repopulate the schema through its setter.
            if (bool.TryParse(rootNode.GetAttribute("AggregateByCategory"), out b))
            {
                AggregateByCategory = b;
            }
            // Load boolean property
            if (bool.TryParse(rootNode.GetAttribute("AggregateByTime"), out b))
            {
                AggregateByTime = b;
            }

            DataGridRowNumberVisibility vis;
            // Enum.TryParse with no case flag requires the exact member name as written by
            // SerializeProperties.
            if (Enum.TryParse<DataGridRowNumberVisibility>(rootNode.GetAttribute("RowNumbers"), out vis))
            {
                RowNumbers = vis;
            }

            // Load the column definitions collection
            var definitions = rootNode.GetElementsByTagName("ColumnDefinitions");
            // Exactly one ColumnDefinitions element must exist anywhere below the node, since
            // GetElementsByTagName searches all descendants; otherwise no definitions are loaded.
            if (definitions.Count == 1 && definitions[0] is System.Xml.XmlElement)
            {
                var columnDefinitions = definitions[0] as System.Xml.XmlElement;
                foreach (var column in columnDefinitions.ChildNodes)
                {
                    var c = column as System.Xml.XmlElement;
                    if (c != null)
                    {
                        // Elements with unrecognized names leave this null and are skipped.
                        GridViewColumnDefinition cmr = null;
                        switch (c.Name)
                        {
                            case "GridViewTextColumnDefinition":
                                // GetAttribute returns an empty string for a missing attribute, so
                                // an omitted StringFormat comes back as empty. LoadGridView treats
                                // that like null and adds no converter.
                                cmr = new GridViewTextColumnDefinition
                                {
                                    ValueColumn = c.GetAttribute("ValueColumn"),
                                    StringFormat = c.GetAttribute("StringFormat"),
                                };
                                break;
                            case "GridViewGaugeColumnDefinition":
                                cmr = new GridViewGaugeColumnDefinition
                                {
                                    ValueColumn = c.GetAttribute("ValueColumn"),
                                    TargetColumn = c.GetAttribute("TargetColumn"),
                                    ValueOrientation = c.GetAttribute("ValueOrientation"),
                                };
                                break;
                            case "GridViewChartColumnDefinition":
                                cmr = new GridViewChartColumnDefinition
                                {
                                    DataColumn = c.GetAttribute("DataColumn"),
                                    SourceColumn = c.GetAttribute("SourceColumn"),
                                    DestinationColumn = c.GetAttribute("DestinationColumn"),
                                };
                                break;
                        }
                        if (cmr != null)
                        {
                            cmr.Title = c.GetAttribute("Title");
                            // The saved value is "True" or "False"; a missing IsVisible attribute
                            // arrives as an empty string and makes Convert.ToBoolean throw.
                            cmr.IsVisible = Convert.ToBoolean(c.GetAttribute("IsVisible"));
                            cmr.ColumnType = c.GetAttribute("ColumnType");
                            cmr.AggregationType = c.GetAttribute("AggregationType");
                            // Each Add fires ColumnDefinitions_CollectionChanged once the handler
                            // is attached, reloading data and view per column.
                            ColumnDefinitions.Add(cmr);
                        }

                    }
                }
            }
        }
        #endregion

        #region Drillthrough Configuration
        /// <summary>
        /// Without initiator parameters only the base list is returned; otherwise one output
        /// parameter is offered per visible column.
        /// </summary>
        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            // Check if we need any addition parameter on top of what we've got
            if (!includeInitiatorParameters)
                return base.GetDashboardParameters(includeInitiatorParameters);

            // Build the second list of parameters with outputs and legacy inputs
            {
                // The list is rebuilt on each call and kept in the parameters field, so it
                // reflects the current definitions.
                parameters = new Collection<DashboardParameter>();
                // For each column definition, create a new output drillthrough parameter
                foreach (var cd in ColumnDefinitions)
                {
                    // Hidden columns offer no parameter.
                    if (cd.IsVisible)
                    {
                        var parameterKind = GenericTableParameterKind.String;
                        // Only the four plain types become parameters; gauge and chart types such
                        // as "Delta Background" or "Column" hit the default branch and are
                        // skipped.
                        switch (cd.ColumnType)
                        {
                            case "Text": parameterKind = GenericTableParameterKind.String; break;
                            case "Number": parameterKind = GenericTableParameterKind.Numeric; break;
                            case "Date": parameterKind = GenericTableParameterKind.DateTime; break;
                            case "Boolean": parameterKind = GenericTableParameterKind.Boolean; break;
                            default: continue;
                        }

                        // The parameter is named by the column title, which is the key
                        // GetDashboardParameterValue uses to find the cell.
                        var dashParam = new DashboardParameter(cd.Title, parameterKind, "", "");
                        // The element Id identifies the source when present, otherwise its Name;
                        // the description falls back to that identifier when Title is null.
                        dashParam.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
                        dashParam.ObjectDescription = Title ?? dashParam.ObjectName;
                        dashParam.ParameterSource = this;
                        dashParam.IsInputParameter = false;
                        dashParam.IsOutputParameter = true;
                        parameters.Add(dashParam);
                    }
                }
            }
            return parameters;
        }

        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            var grid = GetGridView();
            if (grid != null)
            {
                if (grid.SelectedItems != null && grid.SelectedItems.Count > 0)
                {
                    // Out effective selection mode is "Single" so we can grab the first item as the parameter
                    Debug.Assert(grid.SelectedItems.Count == 1, "Found explicit SelectedItems but there is more than 1");
                    // Each selected item is one of the object arrays from GridData, read here
                    // through IList.
                    var dataContext = grid.SelectedItems[0] as IList;
                    // The lookup is delegated to the overload below with the selected row as data
                    // context.
                    return GetDashboardParameterValue(dp, dataContext);
                }
            }
            // With no grid or no selection, the parameter has no value.
            return null;
        }

        /// <summary>
        /// See <see cref="IDrillThroughParameterProvider.GetDashboardParameterValue"/>
        /// </summary>
        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            var dc = dataContext as IList;
            if (dc != null)
            {
                // The first definition whose title matches gives the cell index. Because rows
                // include hidden columns, index x addresses the right cell; for example, a
                // parameter named "Category" at definition 2 returns the row's third cell.
                for (int x = 0; x < ColumnDefinitions.Count; x++)
                {
                    if (ColumnDefinitions[x].Title == dp.Name)
                    {
                        return dc[x];
                    }
                }
            }
            // A data context that is not a list, or a name matching no column title, yields null.
            return null;
        }

        /// <summary>
        /// A collection of parameters that is passed outside of the server
        /// </summary>
        Collection<DashboardParameter> parameters;
        #endregion
    }
}
