/*
 * Shows a heat map that fills regions by value, defaulting to the United States. The only setting
 * is the value direction, a dependency property whose change callback and LoadMap both call
 * SetColors, which sets the first layer's maximum color from the Mapping palette. SetColors does
 * nothing until the map has a layer with a fill rule, so a direction set earlier takes effect when
 * the map loads. The data slots pair region or state keys with summed numeric values, and the
 * direction is saved to XML next to the base class's settings.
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
    public sealed partial class HeatMap : MapBaseGalleryElement
    {

        /// <summary>
        /// Defaults to Bottom; WPF calls the callback only when the effective value changes.
        /// </summary>
        public static readonly DependencyProperty ValueOrientationProperty =
            DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(HeatMap),
                new PropertyMetadata(ValueOrientation.Reversed, OnValueOrientationPropertyChanged));

        [UIProperty("Value Direction")]
        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        private static void OnValueOrientationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HeatMap map = d as HeatMap;
            // Recolors the live map; before load this has no effect because SetColors finds no
            // layer.
            map.SetColors();
        }

        public HeatMap()
        {
            InitializeComponent();
            MapSource = new MapSource() { Map = MapRegion.USA };
        }
        
        protected override void LoadMap()
        {
            if(this.IsDisposed) return;

            base.LoadMap();
            // Reapplies the direction color once the base load has run, covering changes made
            // while no layer existed.
            SetColors();
        }

        private void SetColors()
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0 && map.Layers[0].FillRule != null)
            {
                Color[] colors = map.EffectivePalette.GetColors("Mapping", "", 3);
                // Of the three palette colors, Bottom takes the first as the max color and any
                // other direction takes the third; only MaxColor is changed.
                map.Layers[0].FillRule.MaxColor = ValueOrientation == ValueOrientation.Reversed ? colors[0] : colors[2];
            }
        }

        #region IDashboardElement Members

        public override void PopulateGESchema()
        {
            if ( this.IsDisposed )
                return;

            if ( this.DataProvider != null )
            {
                // Cleared first so that repeated calls rebuild the Keys and Values slots rather
                // than append to them.
                this.Schema.Items.Clear();


                this.Schema.Add(new DashboardElementSchemaItem()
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
                this.Schema.Add(new DashboardElementSchemaItem()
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
            if(this.IsDisposed) return;

            base.SerializeProperties(rootNode);
            
            // Writes the enum name, which Enum.Parse below turns back into the value.
            rootNode.SetAttribute("ValueOrientation", ValueOrientation.ToString());
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if(this.IsDisposed) return;
            base.DeserializeProperties(rootNode);
            // A missing or unknown name makes Enum.Parse throw, and the catch keeps the current
            // direction; a parsed value goes through the property, so the colors update.
            try
            {
                ValueOrientation = (ValueOrientation)System.Enum.Parse(typeof(ValueOrientation), rootNode.GetAttribute("ValueOrientation"));
            }
            catch { }
        }
    }
}
