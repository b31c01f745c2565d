/*
 * Shows a heat map that colors regions against range thresholds, defaulting to Europe. A
 * RangeStops object holds minimum, neutral start, neutral end and maximum values plus a copy of
 * the value direction, and the two property callbacks keep that copy equal to the map's own
 * direction. SetColors writes the minimum and the two neutral values, with three Gauges palette
 * colors ordered by direction, into the first layer's fill rule, and it runs on load and on
 * direction change. The data slots add numeric targets to the keys and values, and the direction
 * and the four stop values are saved to XML.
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
using System.Globalization;

namespace Velrania.Gallery
{
    public sealed partial class RangeHeatMap : MapBaseGalleryElement
    {
        #region ValueOrientationProperty

        public static readonly DependencyProperty ValueOrientationProperty =
            DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(RangeHeatMap),
                new PropertyMetadata(ValueOrientation.Reversed, OnValueOrientationPropertyChanged));

        [UIProperty("Value Direction")]
        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        private static void OnValueOrientationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on a real change, and it updates the RangeStops copy of the direction
            // before recoloring so that both agree when SetColors runs.
            if(!Object.Equals(e.OldValue, e.NewValue))
            {
                RangeHeatMap map = d as RangeHeatMap;
                if(map.RangeStops != null) map.RangeStops.ValueOrientation = (ValueOrientation)e.NewValue;
                map.SetColors();
            }
        }
        #endregion ValueOrientationProperty

        /// <summary>
        /// XML attribute names for the four range stop values, shared by the writer and the reader
        /// below.
        /// </summary>
        private const string MinimumRangeStopAttribute = "MinimumRangeStop";
        private const string MaximumRangeStopAttribute = "MaximumRangeStop";
        private const string NeutralStartRangeStopAttribute = "NeutralStartRangeStop";
        private const string NeutralEndRangeStopAttribute = "NeutralEndRangeStop";

        /// <summary>
        /// Builds a new instance on every read, so each map and each reset gets its own stops
        /// rather than a shared object. The defaults are minimum 0, a neutral band from 0.75 to 1,
        /// maximum 1.5 and the Bottom direction.
        /// </summary>
        private RangeStops DefaultRangeStops { get { return new RangeStops() { Minimum = 0, Maximum = 1.5, NeutralStart = 0.75, NeutralEnd = 1, ValueOrientation = ValueOrientation.Reversed }; } }

        #region RangeStopsProperty

        /// <summary>
        /// Starts null, and the constructor fills it with the defaults.
        /// </summary>
        public static readonly DependencyProperty RangeStopsProperty =
            DependencyProperty.Register("RangeStops", typeof(RangeStops), typeof(RangeHeatMap),
                new PropertyMetadata(null, OnRangeStopsChanged));

        [UIProperty("Range Stops")]
        public RangeStops RangeStops
        {
            get { return (RangeStops)GetValue(RangeStopsProperty); }
            set { SetValue(RangeStopsProperty, value); }
        }

        private static void OnRangeStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RangeHeatMap map = (RangeHeatMap)o;
            map.OnRangeStopsChanged((RangeStops)e.OldValue, (RangeStops)e.NewValue);
        }

        private void OnRangeStopsChanged(RangeStops oldValue, RangeStops newValue)
        {
            if(IsDisposed) return;

            // Stamps the map's current direction on the incoming stops so a newly assigned object
            // can't disagree with the map; this callback does not recolor the map.
            newValue.ValueOrientation = this.ValueOrientation;
        }
        #endregion RangeStopsProperty

        public RangeHeatMap()
        {
            InitializeComponent();
            MapSource = new MapSource() { Map = MapRegion.Europe };
            // Assigning the defaults runs OnRangeStopsChanged, which copies the direction onto
            // them.
            RangeStops = DefaultRangeStops;
        }

        private void SetColors()
        {
            Map map = GetMap();
            if(map != null && map.Layers.Count > 0 && map.Layers[0].FillRule != null)
            {
                MapLayerFillRule layerFillRule = map.Layers[0].FillRule;
                if(RangeStops != null && map.EffectivePalette != null)
                {
                    // Expects the fill rule to already hold three color stops. With Bottom and the
                    // default stops, 0 gets the third palette color, 0.75 the second and 1 the
                    // first; any other direction swaps the outer two. Maximum is not written here.
                    Color[] colors = map.EffectivePalette.GetColors("Gauges", "", 3);  // for RangeStops
                    layerFillRule.Colors[0].Color = colors[ValueOrientation == ValueOrientation.Reversed ? 2 : 0];
                    layerFillRule.Colors[0].Value = RangeStops.Minimum;
                    layerFillRule.Colors[1].Color = colors[1];
                    layerFillRule.Colors[1].Value = RangeStops.NeutralStart;
                    layerFillRule.Colors[2].Color = colors[ValueOrientation == ValueOrientation.Reversed ? 0 : 2];
                    layerFillRule.Colors[2].Value = RangeStops.NeutralEnd;
                }
                // The fill rule's direction follows the map even when the stops or the palette are
                // missing and the colors are left alone.
                layerFillRule.ValueOrientation = ValueOrientation;
            }
        }

        protected override void LoadMap()
        {
            if(IsDisposed) return;

            base.LoadMap();
            // Applies the range colors once the base load has run, since SetColors skips a map
            // without layers.
            SetColors();
        }

        #region IDashboardElement Members

        public override void PopulateGESchema()
        {
            if(IsDisposed) return;

            if(DataProvider != null)
            {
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
                Schema.Add(new DashboardElementSchemaItem()
                {
                    Id = "Values",
                    //+ any inputs will do here, but make sure the Kind is restricted
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All ^ AggregationKind.None,
                    Input = SimulatedDataManager.SimulatedGeographyTableValue,
                    SharesTableWithLeadingItem = true
                });
                // Targets is a third numeric slot that, like Values, is summed by default and read
                // from the same table as Keys.
                Schema.Add(new DashboardElementSchemaItem()
                {
                    Id = "Targets",
                    //+ any inputs will do here, but make sure the Kind is restricted
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    Input = SimulatedDataManager.SimulatedGeographyTableTarget,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All ^ AggregationKind.None,
                    SharesTableWithLeadingItem = true
                });
            }
        }

        #endregion

        #region Serialization / Deserialization

        protected override void SerializeProperties(XmlElement rootNode)
        {
            if(IsDisposed) return;

            base.SerializeProperties(rootNode);

            rootNode.SetAttribute("ValueOrientation", ValueOrientation.ToString());

            RangeStops rs = this.RangeStops;
            // Stops are written only when present, so a null object leaves all four attributes
            // out.
            if(rs != null)
            {
                // Doubles are written with ToString in the invariant culture and read with
                // TryParse in the invariant culture, falling back to the current culture.
                rootNode.SetAttribute(MinimumRangeStopAttribute, rs.Minimum.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(MaximumRangeStopAttribute, rs.Maximum.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(NeutralStartRangeStopAttribute, rs.NeutralStart.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(NeutralEndRangeStopAttribute, rs.NeutralEnd.ToString(CultureInfo.InvariantCulture));
            }
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if(IsDisposed) return;

            base.DeserializeProperties(rootNode);
            try
            {
                // The direction is read first; a missing or unknown name throws, and the catch
                // then skips every stop below, so all four keep their current values.
                ValueOrientation = (ValueOrientation)System.Enum.Parse(typeof(ValueOrientation), rootNode.GetAttribute("ValueOrientation"));

                // Ensures there is an object to update in place; the assignment also copies the
                // direction just read.
                if(this.RangeStops == null)
                {
                    this.RangeStops = DefaultRangeStops;
                }
                RangeStops rs = this.RangeStops;
                double d;
                // Each stop changes only when its attribute parses, so a missing or bad value
                // keeps the existing one.
                if(ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MinimumRangeStopAttribute), out d))
                {
                    rs.Minimum = d;
                }
                if(ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MaximumRangeStopAttribute), out d))
                {
                    rs.Maximum = d;
                }
                if(ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralStartRangeStopAttribute), out d))
                {
                    rs.NeutralStart = d;
                }
                if(ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralEndRangeStopAttribute), out d))
                {
                    rs.NeutralEnd = d;
                }
            }
            catch { }
        }
        #endregion Serialization / Deserialization
    }
}
