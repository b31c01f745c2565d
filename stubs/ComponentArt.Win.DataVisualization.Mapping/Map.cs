/*
 * Stands in for ComponentArt's map control (a renderer): a map of layers of regions with a
 * projection, translations and a legend position. It carries the members the project calls and
 * draws nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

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

    public class MapLayerFillRule
    {
    }

    public class MapItem : DependencyObject
    {
    }

    public class MapItemEventArgs : EventArgs
    {
        public MapItem Item { get; set; }
    }

    public class MapLayer : DependencyObject
    {
        private readonly ObservableCollection<MapItem> items = new ObservableCollection<MapItem>();

        public ObservableCollection<MapItem> Items
        {
            get { return items; }
        }

        public MapPopupVisibility PopupVisibility { get; set; }

        public MapLayerFillRule FillRule { get; set; }
    }

    public abstract class MapProjection
    {
    }

    public class AlbersMapProjection : MapProjection
    {
    }

    public class EquirectangularMapProjection : MapProjection
    {
    }

    public class MapTranslation
    {
    }

    public class Map : Control
    {
        private readonly ObservableCollection<MapLayer> layers = new ObservableCollection<MapLayer>();
        private readonly ObservableCollection<MapTranslation> mapTranslations = new ObservableCollection<MapTranslation>();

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
    }
}
