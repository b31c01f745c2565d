/*
 * Renders the dashboard layout to a cached PNG with its children hidden and places it in a
 * positioned div. When the layout enables the magnifier, it adds touch handlers that flag when a
 * finger is on it. The public RenderParts picks the div id and records it for GetOutputId. In
 * partial loads it adds the replacement script, using the full-load id as the div being
 * replaced.
 */
using System.Text;
using System.Windows;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Html5.Common
{
    public class DashboardLayout : RenderableControl
    {
        /// <summary>
        /// Holds the id written by the last RenderParts call; GetOutputId returns null before any
        /// render.
        /// </summary>
        private string outputId;

        public override bool ContainsRenderChildren()
        {
            return true;
        }

        public override string GetOutputId()
        {
            return outputId;
        }

        public override string RenderParts(RenderContext context)
        {
            // The id is fixed rather than taken from the context: DashboardLayout on a full load,
            // repl_DashboardLayout during a partial load.
            var id = context.IsPartialLoad ? "repl_DashboardLayout" : "DashboardLayout";
            outputId = id;

            string styles = RenderParts(context, id);

            string replace = "";
            if (context.IsPartialLoad)
                replace = ConstructReplaceDivScript("DashboardLayout", id);
            
            return styles + replace + IsMagnifiableScr((ComponentArt.Win.DataVisualization.Common.DashboardLayout)context.Element, id);
        }

        private string RenderParts(RenderContext context, string id)
        {
            var dashboardLayout = context.Element as ComponentArt.Win.DataVisualization.Common.DashboardLayout;            

            // The children are made transparent while the bitmap is drawn and restored before the
            // markup is built.
            SetOpacityOnChildren(dashboardLayout, 0);

            var bitmapKey = Cache.CreateKey("dblayout_" + id + "_", ".png", idd.CreateCacheKey(false));
            var cache = CacheFactory.GetCache();
            idd.ImageData.Add(new DashboardImage(bitmapKey, ExportToByteArray(RenderToBitmap(dashboardLayout))));

            var pt = Scale(dashboardLayout.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));
            var size = Scale(new Rect() { Width = dashboardLayout.ActualWidth, Height = dashboardLayout.ActualHeight });

            SetOpacityOnChildren(dashboardLayout, 1);
            return BuildDiv(id, cache.GetRequestPath(bitmapKey), pt, size)+IsMagnifiableScr(dashboardLayout, id);
        }

        private string IsMagnifiableScr(ComponentArt.Win.DataVisualization.Common.DashboardLayout c, string id)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // The touchstart and touchend handlers set and clear the global
            // window.isOverMagnifiablePanel flag; nothing is emitted when the magnifier is off.
            if (c.EnableMagnifier)
            {
                s.AppendLine("<script type=\"text/javascript\">");
                s.AppendLine("$('#" + id + "').bind('touchstart', { obj: this },  function(e){ window.isOverMagnifiablePanel = true; });");
                s.AppendLine("$('#" + id + "').bind('touchend', { obj: this },  function(e){ window.isOverMagnifiablePanel = false; });");
                s.AppendLine("</script>");
            }
            return s.ToString();
        }

    }
}
