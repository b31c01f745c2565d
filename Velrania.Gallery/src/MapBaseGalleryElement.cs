/*
 * Keeps a list of per-region rows and binds it to the first layer of the `Map` control found in
 * this element's content; that layer also holds the region shapes. Data reaches the element as
 * `DataSource`, and `Evaluate` then turns it through `PopulateMapData` into formatted
 * `MapDataItem`s. Map reloads are queued on the dispatcher and run only after `Map_Loaded` has
 * fired. Each reload resets the first layer, applies the region's projection, loads the shapes and
 * rebinds the rows. The layer's `DataLoaded` and `ItemsRendered` events then rebuild the simulated
 * geography table and re-place the legend. Saving writes the settings as attributes and stores the
 * map's GeoJSON once per asset key.
 */
namespace Velrania.Gallery
{
    #region Using
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Velrania.Data;
    using Velrania.Runtime;
    using Velrania.Parts;
    using Velrania.Gallery.UserControls;
    using System.Xml;
    using System.Windows.Markup;
    using System.Text;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Utils;
    using ComponentArt.Win.DataVisualization.Mapping;    
    #endregion


    /// <summary>
    /// Every map lookup in this class uses only `Layers[0]` of the first `Map` in the visual tree;
    /// other layers are never touched.
    /// </summary>
    public abstract class MapBaseGalleryElement : DrillThroughElement, global::Parts.ICanEvaluate, ICanProvideRequiredSimulatedFields
    {
        /// <summary>
        /// Gate for `LoadMap`: false until `Map_Loaded` runs, so reload requests made before the
        /// control is in the tree do nothing. `Map_Loaded` then queues a reload of its own.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Contains data for map geographycal items
        /// </summary>
        private List<MapDataItem> MapData = new List<MapDataItem>();
        /// <summary>
        /// Source of the `SelectedItem`, `X` and `Y` parameter values; while it is null all three
        /// report null.
        /// </summary>
        private MapItem _lastClickedItem;
        /// <summary>
        /// The three parameter objects are created once and returned again by every
        /// `GetDashboardParameters` call, which only refreshes their owner fields.
        /// </summary>
        private DashboardParameter selectedItemParam = new DashboardParameter("SelectedItem", GenericTableParameterKind.String, "", "");
        private DashboardParameter selectedXParam = new DashboardParameter("X", GenericTableParameterKind.Numeric, "", "");
        private DashboardParameter selectedYParam = new DashboardParameter("Y", GenericTableParameterKind.Numeric, "", "");

        protected MapBaseGalleryElement() { }

        #region Dependency Properties
        /// <summary>
        /// Identifies the NumberFormatProperty dependency property
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty =
            DependencyProperty.Register(NumberFormatPropertyName, typeof(NumberFormat), typeof(MapBaseGalleryElement),
            new PropertyMetadata(NumberFormat.Number, OnNumberFormatPropertyChanged));
        #endregion

        #region Properties
        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }
        /// <summary>
        /// A no-op assignment is ignored. A real change reformats the existing rows in place, then
        /// queues a full reload, because `LoadMap` nulls and re-sets `ItemsSource`, which makes the
        /// popups show the new strings.
        /// </summary>
        private static void OnNumberFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(!object.Equals(e.OldValue, e.NewValue))
            {
                MapBaseGalleryElement element = d as MapBaseGalleryElement;
                element.FormatMapData();
                element.EnsureMapDataSet();
                element.SignalMapReload();
            }
        }
        #endregion

        #region Map Property
        /// <summary>
        /// Identifies the Map dependency property
        /// </summary>
        public static readonly DependencyProperty MapProperty =
            DependencyProperty.Register("Map", typeof(MapSource), typeof(MapBaseGalleryElement),
            new PropertyMetadata(null, OnMapPropertyChanged));

        [UIProperty("Map")]
        public MapSource MapSource
        {
            get { return (MapSource)GetValue(MapProperty); }
            set { SetValue(MapProperty, value); }
        }
        /// <summary>
        /// Moves the `PropertyChanged` subscription from the old `MapSource` to the new one, so
        /// editing the region or custom path of the current source queues a map reload.
        /// </summary>
        private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(e.OldValue != null)
            {
                ((MapSource)e.OldValue).PropertyChanged -= (d as MapBaseGalleryElement).Map_PropertyChanged;
            }
            if(e.NewValue != null)
            {
                ((MapSource)e.NewValue).PropertyChanged += (d as MapBaseGalleryElement).Map_PropertyChanged;
            }
        }
        private void Map_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SignalMapReload();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Reformats with the new `Language`, then forces a rebind. `EnsureMapDataSet` would skip
        /// here because the list reference has not changed.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            FormatMapData();
            ForceMapDataReload();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Meant to be wired to the `Map` control's `Loaded` event; it opens the `_isLoaded` gate
        /// and queues the first load.
        /// </summary>
        protected void Map_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            SignalMapReload();
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Walks breadth first and returns the first `Map`, so the one nearest the root wins;
        /// returns null when there is none.
        /// </summary>
        protected Map GetMap(UIElement root)
        {
            foreach(UIElement e in root.WalkVisualTreeBreadthFirst())
            {
                if(e is Map)
                {
                    return e as Map;
                }
            }
            return null;
        }
        protected Map GetMap()
        {
            return GetMap(Content as UIElement);
        }
        /// <summary>
        /// Defers `LoadMap` through the dispatcher queue rather than running it inline; after
        /// disposal nothing is queued.
        /// </summary>
        protected void SignalMapReload()
        {
            if(IsDisposed)
            {
                return;
            }
            DispatcherQueue.Current.QueueMethod(LoadMap);
        }
        /// <summary>
        /// Sets the projection parameters, bounding box and translations only for the listed
        /// regions and leaves the control unchanged for all others. It therefore relies on the
        /// caller, as `LoadMap` does, to reset those settings first.
        /// </summary>
        public static void ApplySpecialProjections(Map mapControl, MapRegion map)
        {
            switch(map)
            {
                case MapRegion.Canada:
                    mapControl.MapProjection = new AlbersMapProjection()
                    {
                        FirstStandardParallel = 49,
                        SecondStandardParallel = 77,
                        Origin = new Point(-100, 20)
                    };
                    break;
                case MapRegion.China:
                    mapControl.MapProjection = new AlbersMapProjection()
                    {
                        FirstStandardParallel = 30,
                        SecondStandardParallel = 45,
                        Origin = new Point(110, 0)
                    };
                    break;
                case MapRegion.Europe:
                    mapControl.CoordinateBoundingBox = new Rect(-5, 35, 45, 35); //Filter out a lot of the Arabic part that messes with perspective and prevents effective zooming
                    mapControl.MapProjection = new AlbersMapProjection()
                    {
                        FirstStandardParallel = 30,
                        SecondStandardParallel = 60,
                        Origin = new Point(10, 0)
                    };
                    break;
                case MapRegion.Russia:
                    mapControl.MapProjection = new AlbersMapProjection()
                    {
                        FirstStandardParallel = 52,
                        SecondStandardParallel = 64,
                        Origin = new Point(105, 0)
                    };
                    break;
                case MapRegion.USA:
                    mapControl.CoordinateBoundingBox = new Rect(-123, 25, 51, 25); //Filter out some unnecessary parts that mess with the Aligned projection and prevents effective zooming
                    mapControl.MapProjection = new AlbersMapProjection()
                    {
                        FirstStandardParallel = 33,
                        SecondStandardParallel = 45,
                        Origin = new Point(-96, 0)
                    };
                    // The translations move the listed outlying areas into the listed boxes, so
                    // their shapes are drawn nearer the mainland.
                    mapControl.MapTranslations.Add(new MapTranslation()
                    {
                        FromBoundingBox = new Rect(-176, 50, 60, 35), //Bounding box of the Aleutian Is.
                        ToBoundingBox = new Rect(-123, 21, 15, 15) //Region off the coast of Hawaii
                    });
                    mapControl.MapTranslations.Add(new MapTranslation()
                    {
                        FromBoundingBox = new Rect(-161, 18, 7, 5), //Bounding box of Hawaii
                        ToBoundingBox = new Rect(-110, 24, 7, 5) //Left of California
                    });
                    break;
                case MapRegion.CaymanIslands:
                    break;
            }
        }
        /// <summary>
        /// Order matters here. The projection, bounding box, translations, items and binding are
        /// reset first, so the previous region's settings don't carry over. The special projection
        /// is applied before the shapes load. The rows are rebound last, after `ItemsSource` was
        /// nulled above. Each handler is removed before it is added, so repeated reloads never
        /// attach it twice.
        /// </summary>
        protected virtual void LoadMap()
        {
            if(IsDisposed || !_isLoaded)
            {
                return;
            }
            Map map = GetMap();
            if(map == null || map.Layers.Count == 0)
            {
                return;
            }
            map.CoordinateBoundingBox = new Rect();
            map.MapProjection = new EquirectangularMapProjection();
            map.MapTranslations.Clear();
            map.Layers[0].Items.Clear();
            map.Layers[0].ItemsSource = null;
            map.Layers[0].ItemsRendered -= MapBaseGalleryElement_ItemsRendered;
            map.Layers[0].ItemsRendered += MapBaseGalleryElement_ItemsRendered;
            map.Layers[0].DataLoaded -= MapBaseGalleryElement_DataLoaded;
            map.Layers[0].DataLoaded += MapBaseGalleryElement_DataLoaded;
            map.Layers[0].ItemClick -= MapBaseGalleryElement_ItemClick;
            map.Layers[0].ItemClick += MapBaseGalleryElement_ItemClick;
            map.Layers[0].PopupVisibility = MapPopupVisibility.WhenHasData;
            map.Layers[0].PopupValueTemplate = BuildPopupTemplate();
            if(MapSource != null)
            {
                // A built-in region resolves to a resource named after the lower-cased enum value.
                // For example, `MapRegion.USA` loads
                // `/Velrania.Gallery;component/Assets/Maps/usa.shp`.
                ApplySpecialProjections(map, MapSource.Map);
                if(MapSource.Map == MapRegion.Custom)
                {
                    LoadCustomMap(map.Layers[0], MapSource.CustomPath);
                }
                else
                {
                    map.Layers[0].Load("/Velrania.Gallery;component/Assets/Maps/" + MapSource.Map.ToString().ToLowerInvariant() + ".shp");
                }
            }
            EnsureMapDataSet();
        }

        private void MapBaseGalleryElement_ItemClick(object sender, MapItemEventArgs e)
        {
        }
        /// <summary>
        /// Fires once the shapes are in the layer, which is the first point at which item names
        /// exist to feed the simulated table.
        /// </summary>
        private void MapBaseGalleryElement_DataLoaded(object sender, EventArgs e)
        {
            UpdateSimulatedData();
        }

        /// <summary>
        /// Runs after each render so the legend corner is chosen against the shapes as they were
        /// last drawn.
        /// </summary>
        private void MapBaseGalleryElement_ItemsRendered(object sender, EventArgs e)
        {
            if(IsDisposed)
            {
                return;
            }
            PositionLegend();
        }

        /// <summary>
        /// Owner fields are refreshed on every call because `Id`, `Name` and `Title` may have
        /// changed since the last call. `Id` is preferred over `Name`, and a null `Title` falls
        /// back to that object name.
        /// </summary>
        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            selectedItemParam.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
            selectedItemParam.ObjectDescription = Title ?? selectedItemParam.ObjectName;
            selectedItemParam.ParameterSource = this;
            selectedXParam.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
            selectedXParam.ObjectDescription = Title ?? selectedXParam.ObjectName;
            selectedXParam.ParameterSource = this;
            selectedYParam.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
            selectedYParam.ObjectDescription = Title ?? selectedYParam.ObjectName;
            selectedYParam.ParameterSource = this;
            return new DashboardParameter[] { selectedItemParam, selectedXParam, selectedYParam };
        }
        /// <summary>
        /// Matches on parameter name only. `SelectedItem` yields the clicked item's first metadata
        /// value. `X` and `Y` yield the coordinates of its centre on its owning layer. Any other
        /// name yields null.
        /// </summary>
        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            if(dp.Name == selectedItemParam.Name)
            {
                if(_lastClickedItem != null)
                {
                    return _lastClickedItem.MetaData.Values.FirstOrDefault();
                }
                return null;
            }
            else if(dp.Name == selectedXParam.Name)
            {
                if(_lastClickedItem == null)
                {
                    return null;
                }
                Point center = _lastClickedItem.OwningLayer.GetCenter(_lastClickedItem, false);
                return center.X;
            }
            else if(dp.Name == selectedYParam.Name)
            {
                if(_lastClickedItem == null)
                {
                    return null;
                }
                return _lastClickedItem.OwningLayer.GetCenter(_lastClickedItem, false).Y;
            }
            return null;
        }
        /// <summary>
        /// WPF version of the method (it has 2 parameters, one more then in the Silverlight one)
        /// </summary>
        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            return GetDashboardParameterValue(dp);
        }

        /// <summary>
        /// Use XamlReader.Parse to generate DataTemplate based on the data fields to be bound using TextBlock.Inline
        /// </summary>
        private DataTemplate BuildPopupTemplate()
        {
            StringBuilder sb = new StringBuilder();
            // The markup is built as text so that the lines for values, targets and each popup
            // field appear only when the schema has those items.
            sb.Append(@"<DataTemplate 
            xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
            xmlns:uc='using:Velrania.Gallery.UserControls'
            xmlns:d='http://schemas.microsoft.com/expression/blend/2008'
            xmlns:mc='http://schemas.openxmlformats.org/markup-compatibility/2006'
            ><StackPanel Orientation=""Vertical"">");
            if(Schema[valuesName] != null)
            {
                sb.Append("<TextBlock Margin=\"2\"><Run Text=\"{Binding DataItem.ValueName}\" />: <Run FontWeight=\"Bold\" Text=\"{Binding DataItem.ValueFormatted}\" /></TextBlock>");
            }
            if(Schema[targetsName] != null)
            {
                sb.Append("<TextBlock Margin=\"2\"><Run Text=\"{Binding DataItem.TargetName}\" />: <Run FontWeight=\"Bold\" Text=\"{Binding DataItem.TargetFormatted}\" /></TextBlock>");
            }
            if(Schema["PopupValues"] != null && !string.IsNullOrEmpty(Schema["PopupValues"].Input))
            {
                foreach(var fieldName in Schema["PopupValues"].Input.FieldNames())
                {
                    // Field names go into both text and attribute positions, so XML special
                    // characters are escaped first. For example, `Sales & Cost` becomes `Sales
                    // &amp; Cost`, which keeps the parsed markup well formed.
                    string escapedName = System.Security.SecurityElement.Escape(fieldName);
                    sb.Append("<TextBlock Margin=\"2\"><Run Text=\"" + escapedName + "\" />: <Run FontWeight=\"Bold\" Text=\"{Binding DataItem.PopupValues[" + escapedName + "]}\" /></TextBlock>");
                }
            }
            sb.Append("</StackPanel></DataTemplate>");
            // Rewrites the `using:` namespace form into the `clr-namespace` form, which
            // `XamlReader.Parse` can resolve in WPF.
            sb.Replace("using:Velrania.Gallery.UserControls", "clr-namespace:Velrania.Gallery.UserControls;assembly=Velrania.Gallery");
            return (DataTemplate)XamlReader.Parse(sb.ToString());
        }

        /// <summary>
        /// Workaround for sharepoint mode problem -- it doesn't update map data when ItemsSource is set first to null ie. when we don't want to display values
        /// </summary>
        private void ForceMapDataReload()
        {
            Map map = GetMap();
            if(map == null || map.Layers.Count == 0)
            {
                return;
            }
            map.Layers[0].ItemsSource = null;//so that we "set" it again in the next line
            map.Layers[0].ItemsSource = MapData;
        }
        /// <summary>
        /// Assigns only when the layer is bound to a different list. A new list from
        /// `PopulateMapData` is picked up, but values changed inside the current list are not; that
        /// case needs a reload or `ForceMapDataReload`.
        /// </summary>
        protected virtual void EnsureMapDataSet()
        {
            Map map = GetMap();
            if(map == null || map.Layers.Count == 0)
            {
                return;
            }
            if(map.Layers[0].ItemsSource != MapData)
            {
                map.Layers[0].ItemsSource = MapData;
            }
        }

        /// <summary>
        /// Loads Custom SHP (and corresponding DBF) into provided MapLayer
        /// </summary>
        /// <param name="layer">MapLayer to load SHP files into</param>
        /// <param name="path">Local path to the custom SHP file</param>
        private void LoadCustomMap(MapLayer layer, string path)
        {
            // Without a resource provider or a path, the layer is left empty.
            if(ResourceProvider == null || string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                // Only the bare file name is used as the resource key. For example, `regions.shp`
                // looks up the `shp` and `dbf` resources under `regions`.
                string filename = Path.GetFileNameWithoutExtension(path);
                using(Stream shp = ResourceProvider.GetStream(filename, "shp"))
                {
                    if(shp != null && shp.Length <= 1048576) //prevent OutOfMemoryException for very large maps (1MB limit on SHP file size for custom maps)
                    {
                        using(Stream dbf = ResourceProvider.GetStream(filename, "dbf"))
                        {
                            if(shp != null && dbf != null)
                            {
                                layer.Load(shp, dbf);
                            }
                        }
                    }
                }

                // Redraws even when the size limit skipped loading. Any exception in this block is
                // swallowed, so a bad custom map shows an empty layer rather than failing the
                // element.
                layer.OwningMap.Redraw();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Intersects the candidate rectangle with every shape's bounding rectangle. A non-empty,
        /// non-default intersection counts as an overlap. With no layers or zero height, it reports
        /// no overlap.
        /// </summary>
        private bool OverlapsAny(Rect r)
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0 && ActualHeight > 0)
            {
                foreach(MapItem mapitem in map.Layers[0].Items)
                {
                    Rect rr = mapitem.GetBoundingRectangle();
                    rr.Intersect(r);
                    if(rr != new Rect() && !rr.IsEmpty)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Tries corners in the order bottom-right, bottom-left, top-left, top-right, and hides the
        /// legend if all four overlap shapes. For example, a 400×300 element holding a map that is
        /// not a `BubbleMap` first tests the rectangle (300, 150, 100, 150).
        /// </summary>
        private void PositionLegend()
        {
            Map map = GetMap();
            if(map != null && ActualHeight > 0)
            {
                // A `BubbleMap` reserves a taller box than other maps.
                double h = this is BubbleMap ? 200 : 150;
                double w = 100;

                Rect bl = new Rect(0, ActualHeight - h, w, h);
                Rect br = new Rect(ActualWidth - w, ActualHeight - h, w, h);
                Rect tl = new Rect(0, 0, w, h);
                Rect tr = new Rect(ActualWidth - w, 0, w, h);

                if(!OverlapsAny(br))
                {
                    map.LegendPosition = MapElementPosition.BottomRight;
                    map.LegendVisibility = Visibility.Visible;
                }
                else if(!OverlapsAny(bl))
                {
                    map.LegendPosition = MapElementPosition.BottomLeft;
                    map.LegendVisibility = Visibility.Visible;
                }
                else if(!OverlapsAny(tl))
                {
                    map.LegendPosition = MapElementPosition.TopLeft;
                    map.LegendVisibility = Visibility.Visible;
                }
                else if(!OverlapsAny(tr))
                {
                    map.LegendPosition = MapElementPosition.TopRight;
                    map.LegendVisibility = Visibility.Visible;
                }
                else
                {
                    map.LegendVisibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Runs only when the Keys input is the simulated geography key and the first shape has
        /// metadata. It refills the simulated table with the sorted shape names and registers it
        /// with the data provider, so simulated rows match the regions that were actually loaded.
        /// </summary>
        private void UpdateSimulatedData()
        {
            if(DataProvider != null && Schema.Items.Count > 0 && Schema[keysName] != null && Schema[keysName].Input == SimulatedDataManager.SimulatedGeographyTableMapKey)
            {
                Map map = GetMap();
                if(map != null && map.Layers.Count > 0 && map.Layers[0].Items.Count > 0 && map.Layers[0].Items[0].MetaData.Count > 0)
                {
                    // The existing table is removed before being fetched again for this map's
                    // names.
                    SimulatedDataManager.RemoveSimulatedTable("SimulatedGeographyTable");
                    SimulatedGeographyTable simulatedTable = SimulatedDataManager.GetSimulatedTable("SimulatedGeographyTable") as SimulatedGeographyTable;
                    // Names come from the layer's data-binding metadata key when one is set.
                    // Otherwise they come from each item's first metadata value, the same value
                    // `SelectedItem` reports.
                    if(string.IsNullOrEmpty(map.Layers[0].DataBindingMetaDataKey))
                    {
                        simulatedTable.Populate(map.Layers[0].Items.Select(i => Convert.ToString(i.MetaData.Values.FirstOrDefault())).OrderBy(s => s).ToArray());
                    }
                    else
                    {
                        simulatedTable.Populate(map.Layers[0].Items.Select(i => Convert.ToString(i.MetaData[map.Layers[0].DataBindingMetaDataKey])).OrderBy(s => s).ToArray());
                    }
                    DataProvider.AddGenericTable(simulatedTable);
                }
            }
        }

        /// <summary>
        /// The corner rectangles depend on `ActualWidth` and `ActualHeight`, so a resize must
        /// re-place the legend.
        /// </summary>
        protected void Map_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if(IsDisposed)
            {
                return;
            }
            PositionLegend();
        }
        protected override void OnDashboardStyleChanged()
        {
            if(IsDisposed)
            {
                return;
            }
            // The base handler runs first, then a full reload is queued, because `LoadMap`
            // rebuilds the popup template and the layer settings.
            base.OnDashboardStyleChanged();
            SignalMapReload();
        }
        /// <summary>
        /// Only the Keys item triggers this. It asks for the first Values field and, when present,
        /// the first Targets field, aggregated by the key field. The resulting expression is bound
        /// to `DataSource`.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            if(IsDisposed)
            {
                return;
            }
            if(item.Id == keysName)
            {
                DashboardElementSchemaItem valuesEi = Schema[valuesName];
                Collection<string> fieldNames = new Collection<string>();
                if(valuesEi != null)
                {
                    fieldNames.Add(valuesEi.Input.FieldNames()[0]);
                    var agg = valuesEi.AggregationRule;
                }

                if(Schema[targetsName] != null)
                {
                    fieldNames.Add(Schema[targetsName].Input.FieldNames()[0]);
                }
                if(valuesEi == null)
                {
                    return;
                }
                ValueExpression ve = valuesEi.AggregatedByCategoryFieldVE(item, fieldNames);

                DefineInputProperty("DataSource", ve);
            }
        }
        /// <summary>
        /// Written through the input property defined in `ConnectToDataProvider`, then read by
        /// `Evaluate`.
        /// </summary>
        public object DataSource { get; set; }
        /// <summary>
        /// Part of the `ICanEvaluate` contract. A null `DataSource` leaves the current rows and
        /// binding untouched.
        /// </summary>
        public void Evaluate()
        {
            if(DataSource != null)
            {
                PopulateMapData(DataSource as System.Collections.IEnumerable);
            }
        }

        /// <summary>
        /// Apply number format to the MapDataItem values so the the tooltip would display formatted numbers
        /// </summary>
        private void FormatMapData()
        {
            // Updates the existing items in place; a reload or rebind is needed before the popups
            // show the new strings.
            foreach(MapDataItem mdi in MapData)
            {
                mdi.ValueFormatted = NumberFormatting.FormatNumber(mdi.Value, NumberFormat, Language);
                mdi.TargetFormatted = NumberFormatting.FormatNumber(mdi.Target, NumberFormat, Language);
            }
        }
        /// <summary>
        /// Always builds a fresh list, one row per source row, and swaps it in so
        /// `EnsureMapDataSet` sees a new reference and rebinds. With no Keys field, null data or
        /// the shared empty `GenericTable`, the list stays empty and the map shows no values.
        /// </summary>
        private void PopulateMapData(System.Collections.IEnumerable data)
        {
            GenericPropertyInfo keysPropertyInfo = GetPropertyInfo(keysName);
            GenericPropertyInfo valuesPropertyInfo = GetPropertyInfo(valuesName);
            GenericPropertyInfo targetsPropertyInfo = GetPropertyInfo(targetsName);
            List<MapDataItem> publicMapData = new List<MapDataItem>();

            if(keysPropertyInfo != null && data != null && !ReferenceEquals(data as ComponentArt.Win.DataVisualization.Data.GenericTable, ComponentArt.Win.DataVisualization.Data.GenericTable.Empty))
            {
                foreach(object o in data)
                {
                    // `Id` is the key value converted to a string, matched against the shapes.
                    // Missing value or target fields give an empty name and a null value.
                    MapDataItem newMapData = new MapDataItem() { Id = Convert.ToString(keysPropertyInfo.GetValue(o)), ValueName = valuesPropertyInfo == null ? "" : valuesPropertyInfo.PropertyName, Value = valuesPropertyInfo == null ? null : valuesPropertyInfo.GetValue(o), TargetName = targetsPropertyInfo == null ? "" : targetsPropertyInfo.PropertyName, Target = targetsPropertyInfo == null ? null : targetsPropertyInfo.GetValue(o) };
                    
                    //Process popup values
                    if(Schema["PopupValues"] != null && !string.IsNullOrEmpty(Schema["PopupValues"].Input))
                    {
                        foreach(var fieldName in Schema["PopupValues"].Input.FieldNames())
                        {
                            // A popup field is added only when `GetPropertyInfo` resolves it;
                            // otherwise that field is left out of this row.
                            GenericPropertyInfo pvPropertyInfo = GetPropertyInfo(fieldName);
                            if(pvPropertyInfo != null)
                            {
                                newMapData.PopupValues.Add(fieldName, pvPropertyInfo.GetValue(o));
                            }
                        }
                    }

                    publicMapData.Add(newMapData);
                }
            }
            MapData = publicMapData;
            FormatMapData();
            EnsureMapDataSet();
        }
        /// <summary>
        /// Returns null when the schema item is missing or lists no fields; otherwise only its
        /// first field is used.
        /// </summary>
        private GenericPropertyInfo GetPropertyInfo(string schemaItemId)
        {
            DashboardElementSchemaItem item = Schema[schemaItemId];
            if(item == null)
            {
                return null;
            }
            string[] fieldNames = item.Input.FieldNames();
            if(fieldNames == null || fieldNames.Length == 0)
            {
                return null;
            }
            return new GenericPropertyInfo(fieldNames[0]);
        }
        /// <summary>
        /// The number format constant names both the dependency property and this attribute, so
        /// renaming it changes the saved format. The custom path is written only for a custom map,
        /// and the GeoJSON is stored after the attributes.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if(IsDisposed)
            {
                return;
            }
            base.SerializeProperties(rootNode);

            rootNode.SetAttribute(NumberFormatPropertyName, NumberFormat.ToString());
            rootNode.SetAttribute("Map", MapSource.Map.ToString());
            if(MapSource.Map == MapRegion.Custom)
            {
                rootNode.SetAttribute("MapCustomPath", MapSource.CustomPath);
            }
            SaveGeoJson();
        }
        /// <summary>
        /// The asset key is the custom file's bare name or, for a built-in map, the element `Id`
        /// plus the lower-cased region. For example, `Id` `map1` with `USA` gives `map1.usa`. Once
        /// a `json` resource exists under that key, later saves stop here and the first GeoJSON is
        /// kept.
        /// </summary>
        private void SaveGeoJson()
        {
            string assetKey;
            if(MapSource.Map == MapRegion.Custom)
            {
                assetKey = Path.GetFileNameWithoutExtension(MapSource.CustomPath);
            }
            else
            {
                assetKey = string.Format("{0}.{1}", Id, MapSource.Map.ToString().ToLowerInvariant());
            }
            if(ResourceProvider.GetResourceKeys(assetKey).Contains("json"))
            {
                return;
            }
            ResourceProvider.AddAsset(assetKey, "map");

            Map map = GetMap();
            if(map == null || map.Layers.Count == 0)
            {
                return;
            }
            // Each item's metadata is copied aside and cut down to a single `name` entry, so the
            // exported GeoJSON properties carry only the region name. The loop below puts it back
            // by index, which relies on the items not changing in between.
            MapLayer waterLayer = map.Layers[0];
            List<Dictionary<string, object>> savedMetaData = new List<Dictionary<string, object>>();
            foreach(MapItem item in waterLayer.Items)
            {
                savedMetaData.Add(item.MetaData.ToDictionary(kv => kv.Key, kv => kv.Value));
                var name = item.MetaData.Values.FirstOrDefault();
                item.MetaData.Clear();
                item.MetaData["name"] = name;
            }
            string str = map.GetGeoJSON();
            using(MemoryStream geoJsonStream = new MemoryStream(Encoding.UTF8.GetBytes(str ?? "")))
            {
                using(System.Threading.ManualResetEvent waitHandle = new ManualResetEvent(false))
                {
                    // `AddResource` runs on a thread-pool thread while this thread blocks on the
                    // handle. The stream must stay undisposed until `Set`. Because `Set` sits in
                    // `finally` and failures are swallowed, `WaitOne` always returns even if
                    // storing fails.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            ResourceProvider.AddResource(assetKey, "json", geoJsonStream);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            waitHandle.Set();
                        }
                    });
                    waitHandle.WaitOne();
                }
            }
            for(int i = 0; i < waterLayer.Items.Count; ++i)
            {
                MapItem item = waterLayer.Items[i];
                item.MetaData.Clear();
                var meta = savedMetaData[i];
                foreach(string key in meta.Keys)
                {
                    item.MetaData[key] = meta[key];
                }
            }
        }
        /// <summary>
        /// The region is parsed before the number format. One failed parse skips the remaining
        /// steps and is swallowed, so the settings already in place stay as they were.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if(IsDisposed)
            {
                return;
            }
            base.DeserializeProperties(rootNode);
            try
            {
                MapSource.Map = (MapRegion)Enum.Parse(typeof(MapRegion), rootNode.GetAttribute("Map"));
                if(rootNode.GetAttribute("MapCustomPath") != null)
                {
                    MapSource.CustomPath = rootNode.GetAttribute("MapCustomPath");
                }
                NumberFormat = (NumberFormat)Enum.Parse(typeof(NumberFormat), rootNode.GetAttribute(NumberFormatPropertyName));
            }
            catch
            { }
        }

        /// <summary>
        /// The table name is the part of the Keys input before the first dot; for example,
        /// `SimulatedGeographyTable.Country` gives `SimulatedGeographyTable`. Any other table
        /// returns null. For the simulated table, the list holds the date field when a time
        /// navigator exists, then keys, values and, when present, targets.
        /// </summary>
        public IList<string> GetRequiredSimulatedFields(bool thereIsTimeNavigator, bool thereIsSimulatedListFilter)
        {
            var schemaKeys = Schema["Keys"].Input;
            string tableName = schemaKeys.Split('.')[0];
            if(tableName != "SimulatedGeographyTable")
            {
                return null;
            }
            Collection<string> fields = new Collection<string>();
            if(thereIsTimeNavigator)
            {
                fields.Add(tableName + ".Date");
            }
            fields.Add(schemaKeys);
            fields.Add(Schema["Values"].Input);
            if(Schema["Targets"] != null)
            {
                fields.Add(Schema["Targets"].Input);
            }
            return fields;
        }
        #endregion

        const string NumberFormatPropertyName = "NumberFormat";
        /// <summary>
        /// These are the schema item ids that the lookups above use for keys, values and targets.
        /// </summary>
        private string keysName = "Keys";
        private string valuesName = "Values";
        private string targetsName = "Targets";
    }
}
