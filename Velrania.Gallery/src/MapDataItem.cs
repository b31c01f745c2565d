/*
 * Holds one map region's data for a map visualization: the region id to paint, a value and a
 * related target, each kept both raw and as display text with a pop-up label. Any extra pop-up
 * lines go in PopupValues and are shown next to the value and the target.
 */
using ComponentArt.Win.DataVisualization.Mapping;
using System.Collections.Generic;

namespace Velrania.Gallery
{
    /// <summary>
    /// Map data item
    /// </summary>
    public class MapDataItem
    {
        /// <summary>
        /// Target ID (for example: US)
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Value that will drive the color this item will be painted with on the map
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Formatted <see cref="Value"/>
        /// </summary>
        public string ValueFormatted { get; set; }

        /// <summary>
        /// Name of <see cref="Value"/> as it will be presented in the pop-up
        /// </summary>
        public string ValueName { get; set; }

        /// <summary>
        /// Target value (for example a region it belongs to)
        /// </summary>
        public object Target { get; set; }

        /// <summary>
        /// Formatted <see cref="Target"/>
        /// </summary>
        public string TargetFormatted { get; set; }

        /// <summary>
        /// Name of the <see cref="Target"/> value as it will be presented in the pop-up
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// Created with each item and exposed only through a getter, so PopupValues is never null
        /// and callers add entries rather than replace the dictionary. Adding an existing key
        /// throws; the indexer overwrites it instead.
        /// </summary>
        private Dictionary<string, object> _popupValues = new Dictionary<string, object>();

        /// <summary>
        /// Values to be shown in the pop-up of the map tooltip - these will be shown in addition to the target and the value themselves.<para />
        /// You can use this to show breakdowns of the values themselves (for example: A map of states - and always show the highest "population city" within a state).
        /// </summary>
        public Dictionary<string, object> PopupValues
        {
            get { return _popupValues; }
        }
    }
}
