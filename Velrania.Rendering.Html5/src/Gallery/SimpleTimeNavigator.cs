/*
 * Renders a simple time navigator: a background image, a set of preset tiles and an optional time
 * navigator. The preset tiles and the time navigator are hidden while the whole element is
 * rasterised to a background PNG, and then they are restored. Each tile is then rendered by a
 * TimeNavigatorPresetTile, and the navigator by the TimeNavigator renderer, each with its own
 * child RenderContext. All of these are placed inside a container div positioned relative to
 * context.ParentDiv. A final script builds the browser TimeNavigator from a settings object.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace Velrania.Rendering.Html5.Gallery
{
    using Newtonsoft.Json;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.TimeNavigator;
    using ComponentArt.Win.DataVisualization.Utils;

    using Velrania.Gallery;
    using Velrania.Rendering.Common;
    using Velrania.Rendering.Html5.TimeNavigator;
    using Velrania.Runtime;

    public class SimpleTimeNavigator : Velrania.Rendering.Common.RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string RenderParts(RenderContext context)
        {
            string id = context.DivId;
            var element = context.Element;

            // The tiles and the time navigator are found breadth-first below the element. Only the
            // first TimeNavigator is used.
            var childElements = element.WalkVisualTreeBreadthFirst();
            var tiles = childElements.Where(o => o is DashboardTile).Cast<DashboardTile>().ToList();
            var tn = childElements.FirstOrDefault(o => o is ComponentArt.Win.DataVisualization.TimeNavigator.TimeNavigator) as ComponentArt.Win.DataVisualization.TimeNavigator.TimeNavigator;

            foreach (var tile in tiles)
            {
                tile.Opacity = 0.0;
            }

            // The navigator's opacity is saved so it can be restored exactly. If there is no
            // navigator, op stays 0 and is never applied.
            var op = 0.0;
            if (tn != null)
            {
                op = tn.Opacity;
                tn.Opacity = 0.0;
            }

            // render the background image for the tile filter control
            string png = Velrania.Rendering.Common.Cache.CreateKey("simpletimenav_" + id + "_", ".png", this.idd.CreateCacheKey(false));
            this.idd.ImageData.Add(new Velrania.Rendering.Common.DashboardImage(png, this.ExportToByteArray(this.RenderToBitmap(element))));

            // Tiles are reset to opacity 1, not to their previous value; the navigator gets back
            // the value saved in op.
            foreach (var tile in tiles)
            {
                tile.Opacity = 1.0;
            }

            if (tn != null)
            {
                tn.Opacity = op;
            }

            IGalleryElement ge = context.GalleryElement;

            var position = this.Scale(element.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));
            var size = this.Scale(new Size() { Width = element.ActualWidth, Height = element.ActualHeight });

            // FilterId is the gallery element's Id, or an empty string when the context has no
            // gallery element.
            TimeNavigatorSettings settings = new TimeNavigatorSettings
                                                                  {
                                                                      Id = id,
                                                                      FilterId = (ge != null ? ge.Id : string.Empty),
                                                                      BackgroundUri = Velrania.Rendering.Common.CacheFactory.GetCache().GetRequestPath(png),
                                                                      Bounds = Velrania.Rendering.Common.JsonHelper.ToJsonRect(new Rect(position, size))
                                                                  };

            StringBuilder sb = new StringBuilder();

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

            // A single preset renderer is reused for every tile. It shares this.idd, so all tile
            // images go into the same ImageData list.
            var r = new TimeNavigatorPresetTile
                        {
                            idd = this.idd
                        };

            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];

                // Each child context copies the outer context and changes only Element, DivId and
                // ParentDiv. ParentDiv is this element, so tile positions are relative to the
                // container. Tile div ids run from <id>_PresetTile0 upward in visual-tree order.
                var rctx = new RenderContext
                               {
                                   Element = tile,
                                   DivId = string.Format("{0}_PresetTile{1}", id, i),
                                   ParentDiv = element,
                                   IsPartialLoad = context.IsPartialLoad,
                                   GalleryElement = context.GalleryElement,
                                   RootElement = context.RootElement,
                                   DataContext = context.DataContext,
                                   BindingContext = context.BindingContext
                               };

                sb.Append(r.RenderParts(rctx));

                // This closes the div that TimeNavigatorPresetTile.RenderParts leaves open.
                sb.Append("</div>\n");
            }

            // The navigator is emitted only if it exists, is visible and has nonzero opacity after
            // the restore above.
            if (tn != null && tn.Opacity != 0 && tn.Visibility == Visibility.Visible)
            {
                var rctx = new RenderContext
                               {
                                   Element = tn,
                                   DivId = string.Format("{0}_TimeNavigator", id),
                                   ParentDiv = element,
                                   IsPartialLoad = context.IsPartialLoad,
                                   GalleryElement = context.GalleryElement,
                                   RootElement = context.RootElement,
                                   DataContext = context.DataContext,
                                   BindingContext = context.BindingContext
                               };

                var tnr = new Velrania.Rendering.Html5.TimeNavigator.TimeNavigator
                {
                    idd = this.idd
                };

                sb.Append(tnr.RenderParts(rctx));
                
                sb.Append("</div>\n");
            }

            sb.Append("<script type=\"text/javascript\">\n");

            // The child scripts bind their 'preloaded' handlers earlier in the markup, and jQuery
            // runs handlers in bind order. So the preset tile objects are already on window when
            // this constructor runs.
            sb.Append("$('#dashboard').bind('preloaded', function() {\n");

            sb.Append("  window." + id + " = new Velrania.Gallery.TimeNavigator(");
            sb.Append(Velrania.Rendering.Common.JsonHelper.Serialize(settings));
            sb.Append(");\n");

            sb.Append("});\n");

            sb.Append("</script>\n");


            return sb.ToString();
        }
    }

    /// <summary>
    /// Serialised as the argument to the browser TimeNavigator constructor; the JsonProperty names
    /// are the keys the script receives.
    /// </summary>
    [JsonObject]
    public class TimeNavigatorSettings
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("filterId")]
        public string FilterId { get; set; }

        [JsonProperty("backgroundUri")]
        public string BackgroundUri { get; set; }

        [JsonProperty("bounds")]
        public JsonRect Bounds { get; set; }
    }
}
