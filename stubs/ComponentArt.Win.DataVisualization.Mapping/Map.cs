/*
 * Stands in for ComponentArt's map control (a renderer): a map of layers of region items with a
 * projection, translations, a legend and a palette. Items carry their shape file's metadata; the
 * layers keep the source they were asked to load and the data bound to them. Nothing is drawn,
 * and no shape is read: the map's geometry is the renderer's work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Mapping
{
    public enum MapPopupVisibility
    {
        Never,
        Always,
        WhenHasData
    }

    public enum MapElementPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    public class MapColorStop
    {
        public Color Color { get; set; }
        public double Value { get; set; }
    }

    public class MapLayerFillRule
    {
        private readonly ObservableCollection<MapColorStop> colors = new ObservableCollection<MapColorStop>
        {
            new MapColorStop(), new MapColorStop(), new MapColorStop()
        };

        public ObservableCollection<MapColorStop> Colors
        {
            get { return colors; }
        }

        public Color MaxColor { get; set; }

        public ValueOrientation ValueOrientation { get; set; }
    }

    public class MapBubbleSizeRule
    {
        public double MaxSize { get; set; }
    }

    public class MapItem : DependencyObject
    {
        private readonly Dictionary<string, object> metaData = new Dictionary<string, object>();

        public Dictionary<string, object> MetaData
        {
            get { return metaData; }
        }

        public MapLayer OwningLayer { get; internal set; }

        public Rect Bounds { get; set; }

        public Rect GetBoundingRectangle()
        {
            return Bounds;
        }
    }

    public class MapItemEventArgs : EventArgs
    {
        public MapItem Item { get; set; }
    }

    public class MapLayer : DependencyObject
    {
        private readonly ObservableCollection<MapItem> items = new ObservableCollection<MapItem>();
        private readonly ObservableCollection<Brush> bubbleFillBrushes = new ObservableCollection<Brush>();

        public MapLayer()
        {
            FillRule = new MapLayerFillRule();
            BubbleSizeRule = new MapBubbleSizeRule();
            items.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (MapItem item in e.NewItems)
                        item.OwningLayer = this;
            };
        }

        public event EventHandler ItemsRendered;
        public event EventHandler DataLoaded;
        public event EventHandler<MapItemEventArgs> ItemClick;

        public ObservableCollection<MapItem> Items
        {
            get { return items; }
        }

        public ObservableCollection<Brush> BubbleFillBrushes
        {
            get { return bubbleFillBrushes; }
        }

        public Map OwningMap { get; internal set; }
        public MapPopupVisibility PopupVisibility { get; set; }
        public MapLayerFillRule FillRule { get; set; }
        public MapBubbleSizeRule BubbleSizeRule { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate PopupValueTemplate { get; set; }
        public IEnumerable ItemsSource { get; set; }
        public string DataBindingMetaDataKey { get; set; }

        /// <summary>
        /// The shape file the layer shows.
        /// </summary>
        public string Source { get; private set; }

        public void Load(string source)
        {
            Source = source;
            DataLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A custom map from its shape and attribute streams.
        /// </summary>
        public void Load(System.IO.Stream shapes, System.IO.Stream attributes)
        {
            // Both streams are ignored here and no items are added, unlike ComponentArt's Load,
            // which reads the layer's shapes and attributes from them.
            Source = null;
            DataLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The centre of an item's bounds.
        /// </summary>
        public Point GetCenter(MapItem item, bool projected)
        {
            var bounds = item.GetBoundingRectangle();
            return bounds.IsEmpty ? new Point() : new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }
    }

    public abstract class MapProjection
    {
    }

    public class AlbersMapProjection : MapProjection
    {
        public double FirstStandardParallel { get; set; }
        public double SecondStandardParallel { get; set; }
        public Point Origin { get; set; }
    }

    public class EquirectangularMapProjection : MapProjection
    {
    }

    public class MapTranslation
    {
        public Rect FromBoundingBox { get; set; }
        public Rect ToBoundingBox { get; set; }
    }

    public class Map : Control
    {
        private readonly ObservableCollection<MapLayer> layers = new ObservableCollection<MapLayer>();
        private readonly ObservableCollection<MapTranslation> mapTranslations = new ObservableCollection<MapTranslation>();

        public Map()
        {
            layers.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (MapLayer layer in e.NewItems)
                        layer.OwningMap = this;
            };
            layers.Add(new MapLayer());
        }

        public ObservableCollection<MapLayer> Layers
        {
            get { return layers; }
        }

        public ObservableCollection<MapTranslation> MapTranslations
        {
            get { return mapTranslations; }
        }

        public MapProjection MapProjection { get; set; }
        public MapElementPosition LegendPosition { get; set; }
        public Visibility LegendVisibility { get; set; }
        public Rect CoordinateBoundingBox { get; set; }
        public Palette Palette { get; set; }

        public Palette EffectivePalette
        {
            get { return Palette ?? Palette.Default; }
        }

        public void Redraw()
        {
            InvalidateVisual();
        }

        /// <summary>
        /// The layers' items as a GeoJSON feature collection of their metadata (no geometry: no
        /// shape is read here).
        /// </summary>
        public string GetGeoJSON()
        {
            var features = layers.SelectMany(l => l.Items).Select(item =>
                "{\"type\":\"Feature\",\"geometry\":null,\"properties\":{" +
                string.Join(",", item.MetaData.Select(p => Quote(p.Key) + ":" + Quote(Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)))) + "}}");
            return "{\"type\":\"FeatureCollection\",\"features\":[" + string.Join(",", features) + "]}";
        }

        private static string Quote(string text)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in text ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
