/*
 * Binds a dashboard element's schema inputs to a ComponentArt tree map and redraws the map when
 * settings or data change. PopulateGESchema builds the schema items that the dependency properties
 * switch on and off. ConnectToDataProvider declares the DataSource and CenterValue inputs from
 * those items. RenderChart reads the inputs, can collapse rows through AggregateDataSource, and
 * sets up the map's two levels, colours, headers and labels before it assigns the data. Property
 * changes either rebuild the schema or only queue a redraw, and Refresh merges repeated redraw
 * requests into one dispatcher call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization;

namespace Velrania.Gallery
{
    public sealed partial class TreeMap : GalleryElement, global::Parts.ICanEvaluate
    {
        #region Constructor
        /// <summary>
        /// The inputs are declared on Loaded rather than here, so the element is constructed before
        /// ConnectToDataProvider reads the schema items.
        /// </summary>
        public TreeMap()
        {
            InitializeComponent();



            // Each Loaded event declares the inputs again; a disposed element skips this.
            Loaded += TreeMap_Loaded;
        }

        /// <summary>
        /// ConnectToDataProvider reads sizeSchemaItem, so PopulateGESchema must already have
        /// created the schema items by the time this runs.
        /// </summary>
        void TreeMap_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDisposed)
                return;
            ConnectToDataProvider();
        }

        #endregion

        #region Properties

        #region ShowPopup

        /// <summary>
        /// Defaults to true. RenderChart reads it to set EnablePopup and to decide whether any
        /// label fields are used at all.
        /// </summary>
        public static readonly DependencyProperty ShowPopupProperty = DependencyProperty.Register(
            "ShowPopup", typeof(bool), typeof(TreeMap), new PropertyMetadata(true, OnShowPopupChanged));

        [UIProperty("Show Popup")]
        public bool ShowPopup
        {
            get { return (bool)GetValue(ShowPopupProperty); }
            set { SetValue(ShowPopupProperty, value); }
        }

        /// <summary>
        /// The only shown effect is the disposed check; the popup setting takes effect at the next
        /// RenderChart.
        /// </summary>
        private static void OnShowPopupChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;
        }

        #endregion

        #region TwoLevel

        /// <summary>
        /// When true, level 0 groups nodes by the Group By field and is visible; when false, both
        /// levels group by the size field and level 0 is hidden.
        /// </summary>
        public static readonly DependencyProperty TwoLevelProperty = DependencyProperty.Register(
            "TwoLevel", typeof(bool), typeof(TreeMap), new PropertyMetadata(true, OnTwoLevelChanged));

        [UIProperty("Two Level TreeMap")]
        public bool TwoLevel
        {
            get { return (bool)GetValue(TwoLevelProperty); }
            set { SetValue(TwoLevelProperty, value); }
        }

        /// <summary>
        /// Toggling two levels adds or removes the Group By item, so the schema is rebuilt before
        /// any redraw.
        /// </summary>
        private static void OnTwoLevelChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;

            em.PopulateGESchema();


            // Redraws happen only in Dashboard runtime mode; in other modes the new value waits
            // for the next render.
            if (em.RuntimeMode == RuntimeMode.Running)
            { 
                em.Refresh();

            }
        }

        #endregion

        #region InputDataAggregation

        /// <summary>
        /// When true, AggregateDataSource merges rows that share a group and an Input Aggregation
        /// value before the map sees them.
        /// </summary>
        public static readonly DependencyProperty InputDataAggregationProperty = DependencyProperty.Register(
            "InputDataAggregation", typeof(bool), typeof(TreeMap), new PropertyMetadata(false, OnInputDataAggregationChanged));

        [UIProperty("Input Data Aggregation")]
        public bool InputDataAggregation
        {
            get { return (bool)GetValue(InputDataAggregationProperty); }
            set { SetValue(InputDataAggregationProperty, value); }
        }

        /// <summary>
        /// The Input Aggregation schema item is present only while this is on, so the schema must
        /// be rebuilt.
        /// </summary>
        private static void OnInputDataAggregationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;

            em.PopulateGESchema();


            if (em.RuntimeMode == RuntimeMode.Running)
            {
                em.Refresh();

            }
        }

        #endregion

        #region ShowHeader

        /// <summary>
        /// When false, RenderChart sets the level 0 header height to 0 and shows the group field as
        /// a node label instead.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.Register(
            "ShowHeader", typeof(bool), typeof(TreeMap), new PropertyMetadata(true, OnShowHeaderChanged));

        [UIProperty("Show Item Headers")]
        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        /// <summary>
        /// Header visibility needs no schema change, so a change only queues a redraw.
        /// </summary>
        private static void OnShowHeaderChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;


            if (em.RuntimeMode == RuntimeMode.Running)
                em.Refresh();

        }

        #endregion

        #region HeaderForeground

        /// <summary>
        /// Defaults to a yellow brush.
        /// </summary>
        public static readonly DependencyProperty HeaderForegroundProperty = DependencyProperty.Register(
           "HeaderForeground", typeof(Brush), typeof(TreeMap), new PropertyMetadata(new SolidColorBrush(Colors.Yellow), OnHeaderForegroundChanged));

        public Brush HeaderForeground
        {
            get { return (Brush)GetValue(HeaderForegroundProperty); }
            set { SetValue(HeaderForegroundProperty, value); }
        }

        private static void OnHeaderForegroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap treeMap = (TreeMap)o;
        }
        #endregion

        #region NumberFormat

        /// <summary>
        /// Applied to the map by both GetMap and RenderChart; defaults to Thousands.
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register(
            "NumberFormat", typeof(NumberFormat), typeof(TreeMap), new PropertyMetadata(NumberFormat.Thousands, OnNumberFormatChanged));

        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }

        /// <summary>
        /// Number format affects only display, so a change only queues a redraw in Dashboard mode.
        /// </summary>
        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;

            if (em.RuntimeMode == RuntimeMode.Running)
                em.Refresh();

        }
        #endregion

        #region Visualization

        /// <summary>
        /// Chooses how node background is coloured; the default is the heat map with a custom
        /// centre value, which adds a CenterValue input.
        /// </summary>
        public static readonly DependencyProperty VisualizationProperty = DependencyProperty.Register(
            "Visualization", typeof(VisualizationKind), typeof(TreeMap), new PropertyMetadata(VisualizationKind.HeatMapWithCustomCenterValue, OnVisualizationChanged));

        [UIProperty("Visualization")]
        public VisualizationKind Visualization
        {
            get { return (VisualizationKind)GetValue(VisualizationProperty); }
            set { SetValue(VisualizationProperty, value); }
        }

        /// <summary>
        /// A change of visualization adds or drops the Color and CustomCenterValue items, so the
        /// schema is rebuilt first.
        /// </summary>
        private static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.IsDisposed)
                return;

            em.PopulateGESchema();



            if (em.RuntimeMode == RuntimeMode.Running)
            {
                // Switching into the custom centre mode reconnects so that the CenterValue input
                // is declared; the other modes just redraw.
                if ((VisualizationKind)e.NewValue == VisualizationKind.HeatMapWithCustomCenterValue)
                    em.ConnectToDataProvider();

                em.Refresh();

            }
        }

        #endregion

        #region ValueOrientation

        /// <summary>
        /// Copied onto the map's ValueOrientation at each RenderChart; defaults to Horizontal.
        /// </summary>
        public static readonly DependencyProperty ValueOrientationProperty = DependencyProperty.Register(
            "ValueOrientation", typeof(ValueOrientation), typeof(TreeMap), new PropertyMetadata(ValueOrientation.Standard, OnValueOrientationChanged));

        [UIProperty("Value Orientation")]
        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        /// <summary>
        /// Only queues a redraw in Dashboard mode; nothing in the schema depends on orientation.
        /// </summary>
        private static void OnValueOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TreeMap em = (TreeMap)o;

            if (em.RuntimeMode == RuntimeMode.Running)
                em.Refresh();

        }
        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Redraws so that the labels and formatted values are rendered again for the new language.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            Refresh();
        }

        /// <summary>
        /// True from the moment a redraw is queued until DoRefresh finishes, so calls in between
        /// add no more queue entries.
        /// </summary>
        private bool refreshScheduled;

        /// <summary>
        /// Several property changes in a row, for example during DeserializeProperties, produce one
        /// queued DoRefresh instead of one render each.
        /// </summary>
        public void Refresh()
        {
            if (!refreshScheduled)
            {
                refreshScheduled = true;
                ComponentArt.Win.DataVisualization.Utils.DispatcherQueue.Current.QueueMethod(DoRefresh);
            }
        }

        /// <summary>
        /// Runs later on the dispatcher queue. If the element is disposed by then, it returns early
        /// and refreshScheduled stays true, so no further redraws are queued.
        /// </summary>
        private void DoRefresh()
        {
            if (IsDisposed)
                return;

            RenderChart();

            // The flag is cleared only after rendering, so a Refresh call made during RenderChart
            // does not queue a second pass.
            refreshScheduled = false;
        }

        /// <summary>
        /// Looks up the named map from the XAML each time and pushes the current NumberFormat onto
        /// it; returns null when the name cannot be found.
        /// </summary>
        private ComponentArt.Win.DataVisualization.Charting.TreeMap GetMap()
        {
            ComponentArt.Win.DataVisualization.Charting.TreeMap map = FindName("TreeMap01") as ComponentArt.Win.DataVisualization.Charting.TreeMap;
            if (map != null)
            {
                map.NumberFormat = NumberFormat;
            }
            return map;
        }


        /// <summary>
        /// An edit to a schema item at design time may change the table or field, so the inputs are
        /// declared again.
        /// </summary>
        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            ConnectToDataProvider();
        }

        /// <summary>
        /// Named the same as the required input declared in ConnectToDataProvider. RenderChart
        /// treats a null or empty value as no data.
        /// </summary>
        public object DataSource
        {
            get;
            set;
        }

        /// <summary>
        /// Read by RenderChart only in the custom centre mode, and only a boxed double is used; any
        /// other value gives a centre of 0.
        /// </summary>
        public object CenterValue
        {
            get;
            set;
        }


        /// <summary>
        /// Declares DataSource from the size item's filtered table. CenterValue is declared only in
        /// the custom centre mode, because customCenterValueSchemaItem is null in the other modes.
        /// </summary>
        public override void ConnectToDataProvider()
        {
            DefineRequiredInputProperty("DataSource", sizeSchemaItem.FilteredTableVE(true));
            if (Visualization == VisualizationKind.HeatMapWithCustomCenterValue)
                DefineRequiredInputProperty("CenterValue", customCenterValueSchemaItem.NumericVE());

        }

        /// <summary>
        /// Renders at once, unlike Refresh, which defers the work to the dispatcher queue.
        /// </summary>
        public void Evaluate()
        {
            RenderChart();
        }

        /// <summary>
        /// Runs the whole render in a fixed order: visibility and data first, then value and group
        /// paths, colouring, headers, level visibility and labels. The data source is assigned
        /// last, so the map binds only after every setting is in place.
        /// </summary>
        private void RenderChart()
        {
            ComponentArt.Win.DataVisualization.Charting.TreeMap map = GetMap();

            // Nothing is drawn before PopulateGESchema has filled the schema or while no data
            // provider is attached.
            if (IsDisposed || map == null || DataProvider == null || Schema.Items.Count == 0)
                return;

            object dataSource = null;

            // On empty input the map is hidden. The no-data control appears only once data has
            // arrived at least once, so it stays hidden on first load.
            if (Utils.IsNullOrEmpty(DataSource))
            {
                map.Visibility = System.Windows.Visibility.Collapsed;
                NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            else
            {
                inputEverDefined = true;
                map.Visibility = System.Windows.Visibility.Visible;
                NoData.Visibility = Visibility.Collapsed;
                // Passes the input through unchanged unless InputDataAggregation is on and the
                // input is a GenericTable.
                dataSource = AggregateDataSource(DataSource);
            }

            // Node size comes from the first field of the size item; later fields are ignored.
            map.ValuePath = sizeSchemaItem.Input.FieldNames()[0];

            String groupPath = "";
            // Both levels always get the same group path. In single-level mode that path is the
            // size field, and level 0 is hidden further down.
            if (TwoLevel)
            {

                groupPath = groupingSchemaItem.Input.FieldNames()[0];
                map.Levels[0].GroupPath = groupPath;
                map.Levels[1].GroupPath = groupPath;
            }
            else
            {
                map.Levels[0].GroupPath = map.ValuePath;
                map.Levels[1].GroupPath = map.ValuePath;
            }
            map.NumberFormat = NumberFormat;


            // ColorGroups clears the background value path; both heat map modes colour nodes by
            // the first colour field.
            if (Visualization != VisualizationKind.ColorGroups)
            {
                if (Visualization == VisualizationKind.HeatMapWithCustomCenterValue)
                {
                    double centerValue = 0;

                    // Unboxing succeeds only for a boxed double, so null or any other type throws
                    // here and the centre stays 0.
                    try
                    {

                        centerValue = (double)CenterValue;
                    }
                    catch
                    {

                    }
                    // The centre is set on both levels so that the visible level uses it whichever
                    // mode is active.
                    map.Levels[0].ValueToBackgroundColorMapping.CenterValue = centerValue;
                    map.Levels[1].ValueToBackgroundColorMapping.CenterValue = centerValue;
                    
                }

                map.NodeBackgroundValuePath = colorSchemaItem.Input.FieldNames()[0];
            }
            else
            {
                map.NodeBackgroundValuePath = null;
            }

            map.ValueOrientation = this.ValueOrientation;

            // The labels item is fetched again by Id from the current schema, so it follows the
            // schema as it now stands.
            labelsSchemaItem = Schema["Labels"];
            // Label fields are used only when the popup is on and the labels item has input;
            // otherwise the array is empty, and the loop below adds popup labels only.
            popupFields = ShowPopup && labelsSchemaItem != null && !String.IsNullOrEmpty(labelsSchemaItem.Input) ? labelsSchemaItem.Input.FieldNames() : new string[0];

            // The header height is captured once, at least 15, while initialHeaderHeight still
            // holds its -1 sentinel. Hiding headers sets the height to 0 and showing them restores
            // the captured value; a starting height of 0 is restored as 15.
            if (initialHeaderHeight < 0)
            {
                initialHeaderHeight = Math.Max(map.Levels[0].HeaderHeight, 15);
            }

            if (ShowHeader)
            {
                map.Levels[0].HeaderHeight = initialHeaderHeight;
            }
            else
            {
                map.Levels[0].HeaderHeight = 0;
            }
            // Node labels and the default gradient are always set on level 1, the level that holds
            // the leaf nodes in both modes.
            int lvlIdx = 1;
            if (TwoLevel)
            {
                map.Levels[0].Visible = true;
            }
            else
            {
                map.Levels[0].Visible = false;
            }

            TreeMapLevel lvl = map.Levels[lvlIdx];



            // In two-level mode the leaf level gets the gap; otherwise the gap goes on the hidden
            // level 0.
            if (TwoLevel)
            {
                map.Levels[1].Gap = 1;
            }
            else
            {
                map.Levels[0].Gap = 1;
            }

            // Header brush is fixed to opaque black on every render.
            map.Appearance.TreeNodeHeaderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));

            // Level 1 keeps the default gradient colour mapping on in every mode.
            lvl.UseDefaultGradientColorMapping = true;


            map.EnablePopup = ShowPopup;
            Brush labelsForeground = new SolidColorBrush(Colors.Black);
            Brush popupForeground = new SolidColorBrush(Colors.Black);
            TreeMapNodeAnnotation popupAnnotation = map.PopupNodeAnnotation;
            TreeMapNodeAnnotation annotation = lvl.NodeAnnotation;

            // Both annotation collections are cleared first, because labels are added again on
            // every render and would otherwise pile up.
            popupAnnotation.Clear();

            annotation.Clear();

            // With headers hidden, the group field becomes a node label instead. In single-level
            // mode groupPath is the empty string.
            if (!ShowHeader)
                annotation.Add(new TreeMapNodeLabel() { FieldName = groupPath, Description = "", Foreground = labelsForeground });

            foreach (String f in popupFields)
            {

                // Against a GenericTable, fields that are not columns of it are skipped; any other
                // kind of source takes every field.
                GenericTable table = dataSource as GenericTable;
                if (table == null || table.GetColumnByName(f) != null)
                {
                    // The group field is left out of node labels because it is already shown by
                    // the header or by the label added above, but it still appears in the popup.
                    if (f != groupPath)
                        annotation.Add(new TreeMapNodeLabel() { FieldName = f, Description = f + "=", Foreground = labelsForeground });
                    popupAnnotation.Add(new TreeMapNodeLabel() { FieldName = f, Description = f + "=", Foreground = popupForeground });
                }
            }

            // Assigning the data last lets the map pick up the paths, levels and annotations set
            // above.
            map.DataSource = dataSource;


        }



        /// <summary>
        /// The per-item overload does nothing; the parameterless overload declares all inputs
        /// together.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {

        }

        /// <summary>
        /// Applies the same empty or present visibility rule as RenderChart. It returns true only
        /// when a non-empty source was assigned, and false when the map is missing or the data is
        /// empty.
        /// </summary>
        private bool SetDataSource(object dataSource)
        {

            if (GetMap() != null)
            {
                if (Utils.IsNullOrEmpty(dataSource))
                {
                    GetMap().Visibility = System.Windows.Visibility.Collapsed;
                    NoData.Visibility = inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    inputEverDefined = true;
                    GetMap().Visibility = System.Windows.Visibility.Visible;
                    NoData.Visibility = Visibility.Collapsed;


                    GetMap().DataSource = AggregateDataSource(dataSource);
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Merges rows that share a (group, Input Aggregation value) pair into one row holding
        /// aggregated size and colour values. For example, rows (A,x,2), (A,x,3) and (B,x,5) become
        /// (A,x,5) and (B,x,5) under a Sum rule. Without two levels every row's group key is "", so
        /// rows merge by the aggregation field alone.
        /// </summary>
        private object AggregateDataSource(object dataSource)
        {
            // With aggregation off the input is returned as it is, and none of the schema items
            // below are read.
            if (!InputDataAggregation)
                return dataSource;

            DynamicType type = new DynamicType();
            type.AddProperty(groupingSchemaItem.FieldNames[0], typeof(string));
            // When the aggregation field is the grouping field, no second property is added and
            // both setters below write the same property.
            if (inputAggregationSchemaItem.FieldNames[0] != groupingSchemaItem.FieldNames[0])
                type.AddProperty(inputAggregationSchemaItem.FieldNames[0], typeof(string));
            type.AddProperty(sizeSchemaItem.FieldNames[0], typeof(double));
            // Colour is aggregated only when it is a separate field and the visualization colours
            // by metric. The repeated field comparison on the next line always agrees with this
            // one.
            Boolean useColor = colorSchemaItem.FieldNames[0] != sizeSchemaItem.FieldNames[0] && Visualization != VisualizationKind.ColorGroups;
            if (useColor && colorSchemaItem.FieldNames[0] != sizeSchemaItem.FieldNames[0])
                type.AddProperty(colorSchemaItem.FieldNames[0], typeof(double));
            // Maps group value to (category to index into the parallel lists below); one index is
            // assigned per distinct pair, in the order the pairs are first seen.
            Dictionary<String, Dictionary<String, int>> targetMap = new Dictionary<String, Dictionary<String, int>>();
            // Without two levels there is no grouping property to read, and every row falls under
            // the "" group.
            GenericPropertyInfo groupingProperty = TwoLevel ? new GenericPropertyInfo(groupingSchemaItem.FieldNames[0]) : null;
            GenericPropertyInfo itemProperty = new GenericPropertyInfo(inputAggregationSchemaItem.FieldNames[0]);
            GenericPropertyInfo sizeProperty = new GenericPropertyInfo(sizeSchemaItem.FieldNames[0]);
            GenericPropertyInfo colorProperty = useColor ? new GenericPropertyInfo(colorSchemaItem.FieldNames[0]) : null;

            // Only a GenericTable is aggregated; any other source is returned unchanged.
            GenericTable table = dataSource as GenericTable;

            if (table == null)
                return dataSource;
            List<string> targets = new List<string>();
            List<string> categories = new List<string>();
            List<StatisticsItem> sizes = new List<StatisticsItem>();
            List<StatisticsItem> colors = new List<StatisticsItem>();

             // count is the next free index; index receives the slot of the current row's pair,
             // new or existing.
             int count = 0;
             int index = 0;
            foreach (Object dp in table)
            {
                String target = groupingProperty != null ? (String)groupingProperty.GetValue(dp) : "";
                String category = (String)itemProperty.GetValue(dp);
                Dictionary<String, int> innerTargets = null;
                if (!targetMap.TryGetValue(target, out innerTargets))
                {
                    innerTargets = new Dictionary<string, int>();
                    targetMap[target] = innerTargets;
                }

                // When a pair is first seen, it claims the next index and appends one entry to
                // each of the four parallel lists, so they stay the same length.
                if (!innerTargets.TryGetValue(category, out index))
                {
                    index = count;
                    innerTargets[category] = count++;
                    targets.Add(target);
                    categories.Add(category);
                    sizes.Add(new StatisticsItem());
                    colors.Add(new StatisticsItem());
                }
                // Each raw value is added to its pair's StatisticsItem and reduced later by the
                // item's AggregationRule.
                double sizeVal = (double)sizeProperty.GetValue(dp);
                sizes[index].Add(sizeVal);

                if (useColor)
                {
                    double colorVal = (double)colorProperty.GetValue(dp);
                    colors[index].Add(colorVal);
                }
            }
            // Output rows keep first-seen order. The grouping field is always written, with "" in
            // single-level mode.
            List<object> list = new List<object>();
            GenericPropertyInfo targetProperty = new GenericPropertyInfo(groupingSchemaItem.FieldNames[0]);
            GenericPropertyInfo categoryProperty = new GenericPropertyInfo(inputAggregationSchemaItem.FieldNames[0]);
            sizeProperty = new GenericPropertyInfo(sizeSchemaItem.FieldNames[0]);
            colorProperty = new GenericPropertyInfo(colorSchemaItem.FieldNames[0]);
            // One dynamic instance is built per distinct pair, from the parallel lists at the same
            // index.
            for (int i = 0; i < targets.Count; i++)
            {
                DynamicInstance instance = type.CreateInstance();
                targetProperty.SetValue(instance, targets[i]);
                categoryProperty.SetValue(instance, categories[i]);
                sizeProperty.SetValue(instance, sizes[i].AggregateValue(sizeSchemaItem.AggregationRule));
                if (useColor)
                {
                    colorProperty.SetValue(instance, colors[i].AggregateValue(colorSchemaItem.AggregationRule));
                }
                list.Add(instance);
            }
            // The new rows are wrapped as a table, so RenderChart's GenericTable column check
            // still applies to the result.
            return new GenericTableFromIEnumerable(list);
        }

        /// <summary>
        /// Creates the schema items once and then rebuilds Schema from the current settings in a
        /// fixed order: size, colour, grouping, input aggregation, custom centre, labels. Items
        /// left out by a setting keep their inputs for when they return.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (IsDisposed)
                return;

            // All five main items are created together the first time this runs; sizeSchemaItem
            // being null stands for all of them.
            if (sizeSchemaItem == null)
            {
                sizeSchemaItem =
                    new DashboardElementSchemaItem()
                    {
                        Id = "Size",
                        Description = "Size Represents",
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.All,
                        Input = SimulatedDataManager.SimulatedTreeMapTableMetric,
                        InputTableType = InputTableKind.CategorialTable,
                        InputFieldType = InputColumnKind.NumericField,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn
                    };

                colorSchemaItem =
                    new DashboardElementSchemaItem()
                    {
                        Id = "Color",
                        Description = "Color Represents",
                        AggregationRule = AggregationKind.Avg,
                        AvailableAggregationRules = AggregationKind.All,

                        SharesTableWithLeadingItem = true,
                        Input = SimulatedDataManager.SimulatedTreeMapTableTarget,
                        InputTableType = InputTableKind.CategorialTable,
                        InputFieldType = InputColumnKind.NumericField,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,

                    };

                groupingSchemaItem =
                        new DashboardElementSchemaItem()
                        {
                            Id = "Group1",
                            Description = "Group By",

                            SharesTableWithLeadingItem = true,
                            Input = SimulatedDataManager.SimulatedTreeMapCategory,
                            InputTableType = InputTableKind.CategorialTable,
                            InputFieldType = InputColumnKind.StringField,
                            InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,

                        };

                inputAggregationSchemaItem =
                    new DashboardElementSchemaItem()
                    {
                        Id = "Input Aggregation",
                        Description = "Input Aggregation By",

                        SharesTableWithLeadingItem = true,
                        Input = SimulatedDataManager.SimulatedTreeMapCategory,
                        InputTableType = InputTableKind.CategorialTable,
                        InputFieldType = InputColumnKind.StringField,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,

                    };

                labelsSchemaItem =
                       new DashboardElementSchemaItem()
                       {
                           Id = "Labels",
                           Description = "Popup Labels",
                           SharesTableWithLeadingItem = true,
                           Input = SimulatedDataManager.SimulatedTreeMapTableMetric + "," + SimulatedDataManager.SimulatedTreeMapTableTarget + "," + SimulatedDataManager.SimulatedTreeMapFilterKey,
                           InputTableType = InputTableKind.CategorialTable,
                           InputFieldType = InputColumnKind.AnyField,
                           InputColumnCollectionKind = InputColumnCollectionKind.AllColumns,
                       };
            }

            // The centre value item is created in its mode with the colour item's input at that
            // moment. Leaving the mode drops it, so returning to the mode builds it afresh.
            if (Visualization == VisualizationKind.HeatMapWithCustomCenterValue)
            {
                if (customCenterValueSchemaItem == null)
                {
                    customCenterValueSchemaItem = new DashboardElementSchemaItem()
                    {
                        Id = "CustomCenterValue",
                        Description = "Custom Center Value",
                        AggregationRule = AggregationKind.Avg,
                        AvailableAggregationRules = AggregationKind.All,
                        Input = colorSchemaItem.Input,
                        InputTableType = InputTableKind.CategorialTable,
                        InputFieldType = InputColumnKind.NumericField,
                        InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                    };
                }
            }
            else
            {
                // Setting it to null makes ConnectToDataProvider skip the CenterValue input.
                customCenterValueSchemaItem = null;
            }

            // The schema is cleared and refilled on every call, so the order of the Add calls
            // below is the order of the schema.
            Schema.Items.Clear();

            Schema.Add(sizeSchemaItem);


            // The colour item shares the size item's table; if the table names differ, it takes
            // the size item's input.
            if (Visualization != VisualizationKind.ColorGroups)
            {
                if (colorSchemaItem.TableName != sizeSchemaItem.TableName)
                {
                    colorSchemaItem.Input = sizeSchemaItem.Input;
                }
                Schema.Add(colorSchemaItem);
            }

            if (TwoLevel)
            {
                // A grouping input from another table is replaced by the first table-and-column
                // entry of the labels input, so every item reads the same table.
                if (groupingSchemaItem.Input.TableNames()[0] != sizeSchemaItem.Input.TableNames()[0])
                {
                    groupingSchemaItem.Input = labelsSchemaItem.Input.TableAndColumnNames()[0];
                }
                Schema.Add(groupingSchemaItem);
            }

            // The Input Aggregation item is realigned to the size table the same way and is added
            // only while aggregation is on.
            if (InputDataAggregation)
            {
                if (inputAggregationSchemaItem.Input.TableNames()[0] != sizeSchemaItem.Input.TableNames()[0])
                {
                    inputAggregationSchemaItem.Input = labelsSchemaItem.Input.TableAndColumnNames()[0];
                }
                Schema.Add(inputAggregationSchemaItem);
            }
            // The custom centre item is added only in its mode, where it was created above, so a
            // null item is never added.
            if (Visualization == VisualizationKind.HeatMapWithCustomCenterValue)
                Schema.Add(customCenterValueSchemaItem);
            // Labels is always last and always present, so RenderChart's lookup by Id finds it.
            Schema.Add(labelsSchemaItem);

        }

        /// <summary>
        /// Each setting is written as its ToString text so that DeserializeProperties can parse it
        /// back with TryParse.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.SerializeProperties(rootNode);

            rootNode.SetAttribute("ShowPopup", ShowPopup.ToString());
            rootNode.SetAttribute("TwoLevel", TwoLevel.ToString());
            rootNode.SetAttribute("InputDataAggregation", InputDataAggregation.ToString());
            rootNode.SetAttribute("ShowHeader", ShowHeader.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("Visualization", Visualization.ToString());
            rootNode.SetAttribute("ValueOrientation", ValueOrientation.ToString());

        }

        /// <summary>
        /// A missing or unparsable attribute leaves the current value, except Visualization. Each
        /// assignment fires its change callback, so this can rebuild the schema and queue redraws,
        /// which Refresh merges into one.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            base.DeserializeProperties(rootNode);

            bool tmpBool;

            // bool.TryParse accepts the "True"/"False" text that bool.ToString writes, ignoring
            // case.
            if (bool.TryParse(rootNode.GetAttribute("ShowPopup"), out tmpBool))
                ShowPopup = tmpBool;

            if (bool.TryParse(rootNode.GetAttribute("TwoLevel"), out tmpBool))
                TwoLevel = tmpBool;
            if (bool.TryParse(rootNode.GetAttribute("InputDataAggregation"), out tmpBool))
                InputDataAggregation = tmpBool;

            if (bool.TryParse(rootNode.GetAttribute("ShowHeader"), out tmpBool))
                ShowHeader = tmpBool;

            NumberFormat tmpNumberFormat;

            if (System.Enum.TryParse<NumberFormat>(rootNode.GetAttribute("NumberFormat"), out tmpNumberFormat))
                NumberFormat = tmpNumberFormat;

            VisualizationKind tmpVisualization;


            // An unreadable Visualization falls back to HeatMap, not to the property's
            // HeatMapWithCustomCenterValue default.
            if (System.Enum.TryParse<VisualizationKind>(rootNode.GetAttribute("Visualization"), out tmpVisualization))
            {
                Visualization = tmpVisualization;
            }
            else
            {
                Visualization = VisualizationKind.HeatMap;
            }
            ValueOrientation tmpOrientation = ValueOrientation.Standard;


            if (System.Enum.TryParse<ValueOrientation>(rootNode.GetAttribute("ValueOrientation"), out tmpOrientation))
            {
                ValueOrientation = tmpOrientation;
            }



        }
        #endregion

        #region Inner types

        /// <summary>
        /// HeatMap colours by the colour metric; HeatMapWithCustomCenterValue also takes a centre
        /// value input; ColorGroups drops the colour metric.
        /// </summary>
        public enum VisualizationKind
        {
            HeatMap,
            HeatMapWithCustomCenterValue,
            ColorGroups
        }
        #endregion

        #region Instance data

        /// <summary>
        /// -1 means no header height has been captured yet; RenderChart then stores a value of at
        /// least 15.
        /// </summary>
        private double initialHeaderHeight = -1;
        private DashboardElementSchemaItem sizeSchemaItem;
        private DashboardElementSchemaItem colorSchemaItem;
        private DashboardElementSchemaItem groupingSchemaItem;
        private DashboardElementSchemaItem inputAggregationSchemaItem;
        private DashboardElementSchemaItem labelsSchemaItem;
        private DashboardElementSchemaItem customCenterValueSchemaItem;
        /// <summary>
        /// Filled on each RenderChart from the labels input, or empty when the popup is off or the
        /// labels item has no input.
        /// </summary>
        private String[] popupFields;
        /// <summary>
        /// Set once data first arrives and never cleared in this class, so the no-data control
        /// shows only after data has been seen.
        /// </summary>
        private bool inputEverDefined = false;

        #endregion

    }
}
