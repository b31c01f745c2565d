/*
 * Renders a drop-down list as an outer div plus a native select of its items, adding a bitmap of
 * the control to idd's image data, taken while its children are hidden. On a partial load the ids
 * get a "repl_" prefix, and a replace-div script keyed by the full-load id follows the rendered
 * parts.
 */
using ComponentArt.Win.DataVisualization;
using System.Text;
using System.Windows;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Rendering.Common;
using System.Windows.Media;
using System.Windows.Controls;
using System.Net;
using System.Globalization;

namespace Velrania.Rendering.Html5.Common
{
    public class DropDownList : RenderableControl
    {
        private string outputId = null;

        public override bool ContainsRenderChildren() { return false; }

        public override string GetOutputId() { return outputId; }

        public override string RenderParts(RenderContext context)
        {
            // The id is the div id of this list, such as "DropDownList0", or "repl_DropDownList0"
            // on a partial load.
            var id = (context.IsPartialLoad ? "repl_" : "") + context.DivId; // Id

            outputId = id;

            var ret = RenderParts(context, id);
            var partial = "";
            if (context.IsPartialLoad) partial = ConstructReplaceDivScript(context.DivId, id);

            return ret + partial;
        }

        private string RenderParts(RenderContext context, string id)
        {
            var ddl = (ComponentArt.Win.DataVisualization.Common.DropDownList)context.Element;
            // Children go to opacity 0 before the bitmap is taken and back to 1 once position and
            // size have been read.
            SetOpacityOnChildren(ddl, 0);
            // The image name combines the id with idd's cache key, and the cache supplies the
            // request path passed to BuildDiv.
            var imageFileName = Cache.CreateKey("dropdownlist_" + id + "_", ".png", idd.CreateCacheKey(false));
            var cache = CacheFactory.GetCache();
            idd.ImageData.Add(new DashboardImage(imageFileName, ExportToByteArray(RenderToBitmap(ddl))));
            var xy = Scale(ddl.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));
            var f = Scale(new Rect() { Width = ddl.ActualWidth, Height = ddl.ActualHeight });
            SetOpacityOnChildren(ddl, 1);
            return BuildDiv(id, cache.GetRequestPath(imageFileName), xy, f) +
                BuildSelect(context, id);
        }

        public string BuildSelect(RenderContext context, string id)
        {
            var ddl = (ComponentArt.Win.DataVisualization.Common.DropDownList)context.Element;

            var str = new StringBuilder();
            str.Append("<select>");
            foreach (var item in ddl.Items)
            {
                // Only the item equal to SelectedItem gets the selected attribute; option text is
                // the HTML-encoded ToString().
                if (item == ddl.SelectedItem)
                {
                    // selected
                    str.Append("<option selected>" + WebUtility.HtmlEncode(item.ToString()) + "</option>");
                }
                else
                {
                    str.Append("<option>" + WebUtility.HtmlEncode(item.ToString()) + "</option>");
                }
            }
            str.Append("</select>");
            return str.ToString();
        }

        public string BuildDiv(string id, string imageUrl, Point xy, Rect wh)
        {
            var s = new StringBuilder();
            s.Append("<div id=\"");
            s.Append(id);
            s.Append("\" style=\"overflow:hidden;position:absolute;");
            s.Append("left:" + xy.X.ToString(CultureInfo.InvariantCulture) + "px;");
            s.Append("top:" + xy.Y.ToString(CultureInfo.InvariantCulture) + "px;");
            s.Append("width:" + wh.Width.ToString(CultureInfo.InvariantCulture) + "px;");
            s.Append("height:" + wh.Height.ToString(CultureInfo.InvariantCulture) + "px;");
            s.Append("background-image:url('" + imageUrl + "');");
            s.Append("\" ");
            s.Append("class=\"ca-untouchable\">");
            return s.ToString();
        }
    }
}
