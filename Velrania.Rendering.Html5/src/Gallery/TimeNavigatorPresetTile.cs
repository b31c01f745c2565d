/*
 * Renders one time-range preset tile. The tile is rasterised to a PNG that is stored in the shared
 * image list under a cache key. The method then emits a div that uses that image as its background
 * at the tile's scaled position. An inline script creates the browser tile from a serialised
 * settings object once the dashboard raises 'preloaded'.
 */
using System;
using System.Windows;
namespace Velrania.Rendering.Html5.Gallery
{
    using System.Text;

    using Newtonsoft.Json;

    using ComponentArt.Html5.DataVisualization;
    using ComponentArt.Win.DataVisualization.Common;

    using Velrania.Gallery;
    using Velrania.Rendering.Common;

    public class TimeNavigatorPresetTile : Velrania.Rendering.Common.RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string RenderParts(RenderContext context)
        {
            string id = context.DivId;
            var element = context.Element;

            // The element must be a DashboardTile, and its Tag must be a Preset whose StartTime
            // and EndTime both have values; otherwise the cast or .Value throws.
            var tile = (DashboardTile)element;

            // The key combines the div id with the data's cache key, so tiles with different div
            // ids produce separate images in idd.ImageData.
            string png = Velrania.Rendering.Common.Cache.CreateKey("preset_" + id + "_", ".png", this.idd.CreateCacheKey(false));
            this.idd.ImageData.Add(new DashboardImage(png, this.ExportToByteArray(this.RenderToBitmap(tile))));

            // The position is measured relative to context.ParentDiv, which gives coordinates
            // inside the parent's div rather than page coordinates.
            var position = this.Scale(tile.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));
            var size = this.Scale(new Size() { Width = tile.ActualWidth, Height = tile.ActualHeight });

            var preset = (Velrania.Gallery.Preset)tile.Tag;

            // A null IsChecked is sent as false. The highlight colour comes from the tile's border
            // brush.
            TimeNavigatorPresetTileSettings settings = new TimeNavigatorPresetTileSettings
                                                           {
                                                               Id = id,
                                                               BackgroundUri = Velrania.Rendering.Common.CacheFactory.GetCache().GetRequestPath(png),
                                                               Bounds = Velrania.Rendering.Common.JsonHelper.ToJsonRect(new Rect(position, size)),
                                                               StartTime = this.ToUTCTime(preset.StartTime.Value),
                                                               EndTime = this.ToUTCTime(preset.EndTime.Value),
                                                               IsChecked = tile.IsChecked ?? false,
                                                               HighlightColor = XamlToHtmlHelper.GetColorString(tile.BorderBrush)
                                                           };

            StringBuilder sb = new StringBuilder();

            // This div is left open here; SimpleTimeNavigator appends the closing tag after each
            // call.
            sb.Append("<div id=\"");
            sb.Append(id);
            sb.Append("\" style=\"background-image:url(");
            sb.Append(settings.BackgroundUri);
            sb.Append(");position:absolute;top:");
            sb.Append(settings.Bounds.Y);
            sb.Append("px;left:");
            sb.Append(settings.Bounds.X);
            sb.Append("px;width:");
            sb.Append(settings.Bounds.Width);
            sb.Append("px;height:");
            sb.Append(settings.Bounds.Height);
            sb.Append("px; ");
            sb.Append("background-size:");
            sb.Append(settings.Bounds.Width);
            sb.Append("px ");
            sb.Append(settings.Bounds.Height);
            sb.Append("px;");
            sb.Append("\">");

            sb.Append("<script type=\"text/javascript\">\n");

            sb.Append("$('#dashboard').bind('preloaded', function() {\n");

            sb.Append("  window." + id + " = new Velrania.Gallery.TimeNavigatorPresetTile(");
            sb.Append(Velrania.Rendering.Common.JsonHelper.Serialize(settings));
            sb.Append(");\n");

            sb.Append("});\n");

            sb.Append("</script>\n");

            return sb.ToString();
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified-kind value as local time, while a value already in
        /// UTC passes through unchanged.
        /// </summary>
        private DateTime ToUTCTime(DateTime input)
        {
            return input.ToUniversalTime();
        }
    }

    /// <summary>
    /// Serialised as the argument to the browser TimeNavigatorPresetTile constructor; the
    /// JsonProperty names are the keys the script reads.
    /// </summary>
    [JsonObject]
    public class TimeNavigatorPresetTileSettings
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("backgroundUri")]
        public string BackgroundUri { get; set; }

        [JsonProperty("bounds")]
        public JsonRect Bounds { get; set; }

        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        [JsonProperty("endTime")]
        public DateTime EndTime { get; set; }

        [JsonProperty("isChecked")]
        public bool IsChecked { get; set; }

        [JsonProperty("highlightColor")]
        public string HighlightColor { get; set; }
    }
}
