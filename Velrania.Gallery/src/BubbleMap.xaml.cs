/*
 * Shows values as bubbles over map regions, defaulting to world continents. Loading and every
 * resize recompute bubble size from the map's smaller side and choose between drawn labels and
 * popups, while loading and the color option refill the bubble brushes from the palette. All of
 * these work on the first layer of the map that GetMap returns, and they do nothing while that map
 * is null or has no layers. The data slots pair region or state keys with summed numeric values,
 * and only the color option is saved beyond what the base class writes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Mapping;
using System.Xml;

namespace Velrania.Gallery
{
    public sealed partial class BubbleMap : MapBaseGalleryElement
    {

        /// <summary>
        /// Backs UseDifferentColors and starts true, so a new map gets the ten-color palette once
        /// it loads.
        /// </summary>
        private bool useDifferentColors = true;
        [UIProperty("Use Different Colors")]
        public bool UseDifferentColors
        {
            get { return useDifferentColors; }
            set
            {
                // Recolors only on a real change, so setting the same value again does not redraw
                // the map.
                if(useDifferentColors != value)
                {
                    useDifferentColors = value;
                    SetColors();
                }
            }
        }
        
        public BubbleMap()
        {
            InitializeComponent();
            MapSource = new MapSource() { Map = MapRegion.WorldContinents };
            // Resizing reruns sizing and labeling because both depend on the map's current actual
            // width and height.
            SizeChanged += new SizeChangedEventHandler(BubbleMap_SizeChanged);
        }

        void BubbleMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if(IsDisposed) return;
            SetBubbleSize();
            ConsiderLabels();
        }

        protected override void LoadMap()
        {
            if(IsDisposed) return;

            base.LoadMap();
            ConsiderLabels();
            SetColors();
            SetBubbleSize();
        }

        private void ConsiderLabels()
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0)
            {
                // Labels are drawn only for these three region sets and only when both sides
                // exceed 300; a 350 by 280 map, for example, falls through and gets popups
                // instead.
                if(MapSource.Map == MapRegion.WorldRegions || MapSource.Map == MapRegion.WorldContinents || MapSource.Map == MapRegion.NorthAmerica)
                {
                    if(map.ActualHeight > 300 && map.ActualWidth > 300)
                    {
                        map.Layers[0].ItemTemplate = LayoutRoot.Resources["LabelTemplate"] as DataTemplate;
                        // Drawn labels and popups are exclusive: showing labels turns popups off,
                        // and the fallback below turns them back on.
                        map.Layers[0].PopupVisibility = MapPopupVisibility.Never;
                        return;
                    }
                }
                map.Layers[0].ItemTemplate = null;
                map.Layers[0].PopupVisibility = MapPopupVisibility.Always;
            }
        }

        private void SetColors()
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0)
            {
                // Clearing first keeps brushes from piling up over repeated calls.
                map.Layers[0].BubbleFillBrushes.Clear();
                if(UseDifferentColors)
                {
                    // With the option on, the layer gets ten palette data-point colors for its
                    // bubbles; with it off, only the first color goes in.
                    Color[] colors = map.EffectivePalette.GetColors("Charting", "DataPoints", 10);
                    foreach(Color c in colors)
                        map.Layers[0].BubbleFillBrushes.Add(new SolidColorBrush() { Color = c });
                }
                else
                {
                    map.Layers[0].BubbleFillBrushes.Add(new SolidColorBrush() { Color = map.EffectivePalette.GetColors("Charting", "DataPoints", 1)[0] });
                }
                // Redraw makes the new brushes show on a map that is already drawn.
                map.Redraw();
            }
        }

        private void SetBubbleSize()
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0)
            {
                double smallestDimension = Math.Min(map.ActualWidth, map.ActualHeight);
                // The cap is the square of a fifth of the smaller side: a 500 by 400 map gives 80
                // times 80, which is 6400.
                map.Layers[0].BubbleSizeRule.MaxSize = smallestDimension * 0.2 * (smallestDimension * 0.2);
            }
        }

        #region IDashboardElement Members

        public override void PopulateGESchema()
        {

            if ( this.IsDisposed )
                return;

            if(DataProvider != null)
            {
                // Clearing first lets the schema be rebuilt on repeated calls without duplicate
                // slots.
                Schema.Items.Clear();


                Schema.Add(new DashboardElementSchemaItem()
                    {
                        Id = "Keys",
                        //+ any inputs will do here, but make sure the Kind is restricted
                        InputTableType = InputTableKind.AnyTable,
                        InputFieldType = (InputColumnKind.StringField | InputColumnKind.StringField),
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        AggregationRule = AggregationKind.None,
                        AvailableAggregationRules = AggregationKind.None,
                        //+ this is extra information that helps us provide a default databinding for the newly inserted element.
                        Input = SimulatedDataManager.SimulatedGeographyTableMapKey
                    });
                // Values are numeric, summed by default, and read from the same table as the Keys
                // slot.
                Schema.Add(new DashboardElementSchemaItem()
                    {
                        Id = "Values",
                        //+ any inputs will do here, but make sure the Kind is restricted
                        InputTableType = InputTableKind.AnyTable,
                        InputFieldType = InputColumnKind.NumericField,
                        InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                        Input = SimulatedDataManager.SimulatedGeographyTableValue,
                        AggregationRule = AggregationKind.Sum,
                        AvailableAggregationRules = AggregationKind.All ^ AggregationKind.None,
                        SharesTableWithLeadingItem = true
                    });
            }

        }

        #endregion

        protected override void SerializeProperties(XmlElement rootNode)
        {
            if(IsDisposed) return;

            base.SerializeProperties(rootNode);

            // bool.ToString writes True or False, which bool.Parse below reads back.
            rootNode.SetAttribute("UseDifferentColors", UseDifferentColors.ToString());
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if(IsDisposed) return;

            base.DeserializeProperties(rootNode);
            // A missing or malformed attribute makes Parse throw, and the empty catch then keeps
            // the current value, which is true by default.
            try
            {
                UseDifferentColors = bool.Parse(rootNode.GetAttribute("UseDifferentColors"));
            }
            catch { }
        }

    }
}
