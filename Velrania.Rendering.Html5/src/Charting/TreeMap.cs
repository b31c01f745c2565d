/*
 * Draws a tree map control to a cached PNG and emits an absolutely positioned div that shows the
 * image as its background, followed by a script that rebuilds the map's visible cells on the
 * client. The public RenderParts resolves the div ids. The private overload then renders the
 * bitmap, collects the leaf nodes at the deepest visible level, and writes each node's scaled
 * screen rectangle, value, group label and popup text into a ComponentArt_TreeMap object.
 * GetDescendents supplies the leaves, and EscapeJsString makes every label fit inside
 * single-quoted script literals.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Html5.Charting
{
    public class TreeMap : RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return true;
        }

        public override string RenderParts(RenderContext context)
        {
            string id = context.DivId;
            // In a partial load the markup div carries the repl_ prefix, while the window object
            // and its Id keep the plain id.
            string replId = (context.IsPartialLoad ? "repl_" : "") + id;

            return RenderParts(context.Element, context.RootElement, context.ParentDiv, id, replId, context.IsPartialLoad);
        }

        private string RenderParts(FrameworkElement fe, FrameworkElement root, FrameworkElement parentDiv, string id, string replId, bool partial)
        {
            // Any element that is not a ComponentArt tree map yields an empty string rather than
            // an error.
            ComponentArt.Win.DataVisualization.Charting.TreeMap treeMap = fe as ComponentArt.Win.DataVisualization.Charting.TreeMap;
            if (treeMap != null)
            {
                var cache = CacheFactory.GetCache();

                var overlayId = id + "_overlay";
                // The map's top-left corner relative to the parent div, passed through Scale; it
                // sets both the div's top and left and the script's elementRelativeX and
                // elementRelativeY.
                var pt = Scale(treeMap.TransformToVisual(parentDiv).Transform(new Point(0, 0)));

                int w = (int)Math.Round(Scale(treeMap.ActualWidth));
                int h = (int)Math.Round(Scale(treeMap.ActualHeight));

                // The key combines the div id with the dashboard's cache key. The PNG bytes are
                // queued on idd.ImageData under that key, and the div later points at them through
                // the cache's request path.
                string bitmapKey = Cache.CreateKey("treemap_" + id, ".png", idd.CreateCacheKey(false));
                idd.ImageData.Add(new DashboardImage(bitmapKey, ExportToByteArray(RenderToBitmap(fe))));
                ComponentArt.Win.DataVisualization.Charting.TreeMapNode rt = treeMap.GetRootNode();
                ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection visibleNodes = new ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection();
                ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection descendents;
                // visibleLevels counts the visible levels and becomes the depth at which cells are emitted.
                // For example, with three levels of which only the first two are visible, visibleLevels is
                // 2 and only nodes with Depth 2 are kept.
                int visibleLevels = 0;
                foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapLevel level in treeMap.Levels)
                {
                    if (level.Visible)
                        visibleLevels++;

                }
                // GetDescendents returns only leaves, so a node at the target depth that still has
                // children is never added; nodes from every top-level branch are gathered into one
                // flat list.
                foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapNode child in rt.Children)
                {
                    descendents = GetDescendents(child);
                    foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapNode innerChild in descendents)
                    {
                        if (innerChild.Depth == visibleLevels)
                            visibleNodes.Add(innerChild);
                    }
                }

                var sb = new StringBuilder();
                sb.Append("<div id=\"");
                sb.Append(replId);
                sb.Append("\" style=\"background-image: url(");
                sb.Append(cache.GetRequestPath(bitmapKey));
                sb.Append(");position:absolute;background-repeat:no-repeat;");
                sb.Append("top:");
                sb.Append(pt.Y);
                sb.Append("px;left:");
                sb.Append(pt.X);
                sb.Append("px;width:");
                sb.Append(w);
                sb.Append("px;height:");
                sb.Append(h);
                sb.Append("px; ");
                // On high-density displays the CSS background size pins the image to the div's w×h
                // pixels, so a bitmap with more pixels is shown at the div's layout size.
                if (idd.DevicePixelRatio > 1)
                {
                    sb.Append("background-size:");
                    sb.Append(w);
                    sb.Append("px ");
                    sb.Append(h);
                    sb.Append("px;");
                }

                

                sb.AppendLine("\" >");

                sb.Append("<script type=\"text/javascript\">");
                // Everything inside runs only when the dashboard element raises its preloaded
                // event, and the object is stored as window.<id>, so the id must be a valid script
                // identifier.
                sb.Append("$(\"#dashboard\").bind('preloaded', function() {\n");
                sb.Append("window." + id + " = new ComponentArt_TreeMap();\n");
                sb.Append("window." + id + ".Id = '" + id + "';\n");
                sb.Append("window." + id + ".OverlayId = '" + overlayId + "';\n");
                sb.Append("window." + id + ".ElementId = '" + id + "';\n");
                sb.Append("window." + id + ".elementRelativeX = " + pt.X + ";\n");
                sb.Append("window." + id + ".elementRelativeY = " + pt.Y + ";\n");

                sb.Append("window." + id + ".TreeMapNodes = [");
                foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapNode treeMapNode in visibleNodes)
                {
                    
                    // Each node becomes new ComponentArt_TreeMapNode(x, y, width, height, value,
                    // 'group', [popups]). The rectangle is scaled and then rounded to whole
                    // pixels; for example, 10.4 by 20.6, if Scale leaves it unchanged, becomes 10
                    // and 21.
                    Rect rect = Scale(treeMapNode.GetScreenRect());
                   sb.Append("new ComponentArt_TreeMapNode(");
                   sb.Append(((int)Math.Round(rect.X)).ToString());
                   sb.Append(",");
                   sb.Append(((int)Math.Round(rect.Y)).ToString());
                   sb.Append(",");
                   sb.Append(((int)Math.Round(rect.Width)).ToString());
                   sb.Append(",");
                   sb.Append(((int)Math.Round(rect.Height)).ToString());
                   sb.Append(",");
                   sb.Append(Convert.ToString(treeMapNode.Value, CultureInfo.InvariantCulture));
                   sb.Append(",'");
                   sb.Append(EscapeJsString(treeMapNode.Group.Replace(Environment.NewLine, "<br/>").Replace("\n", "<br/>").Replace("'", "&#39;")));
                   sb.Append("',[");
                   var v = treeMapNode.GetPopupStrings();
                   int counter = 0;
                   if (v != null)
                   {
                       foreach (var f in v)
                       {
                           // A null popup entry is written as '' so that later entries keep their
                           // positions in the array.
                           if (f != null)
                           { 
                           sb.Append("'"+EscapeJsString(f.Replace(Environment.NewLine, "<br/>").Replace("\n","<br/>").Replace("'", "&#39;"))+"'");
                           }
                           else
                           {
                               sb.Append("''");
                           }
                           // A comma follows every entry except the last, so the array literal has
                           // no trailing comma; a null list gives an empty array.
                           if (counter < (v.Count -1))
                               sb.Append(",");
                           counter++;
                       }
                   }
                   sb.Append("]");
                   sb.Append(")");

                   // Separates the node constructors. The last node is found by reference
                   // comparison with visibleNodes.Last(), and an empty list yields an empty array.
                   if (treeMapNode != visibleNodes.Last())
                       sb.Append(",");

                }
                sb.Append("];\n");
                // Scale(1, false) gives the current scale factor, which the client receives
                // alongside the already scaled node rectangles.
                sb.Append("window." + id + ".ScaleFactor = " + Scale(1, false).ToString(CultureInfo.InvariantCulture) + ";\n");

                // In a partial load, swapDiv is called with the plain id and the repl_ id before
                // Render runs.
                if (partial)
                    sb.AppendLine("swapDiv('" + id + "', '" + replId + "' );");

                sb.Append("window." + id + ".Render();\n");
                
                sb.Append("});\n");
                sb.Append("</script>");              

                return sb.ToString();

            }

            return "";
        }

        private static string EscapeJsString(string s)
        {
            if (s == null)
                return "";

            var result = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '\'': result.Append("\\'"); break;
                    case '"': result.Append("\\\""); break;
                    case '<': result.Append("\\u003c"); break;
                    case '>': result.Append("\\u003e"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            result.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            result.Append(c);
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Recursively collects the leaves beneath parentNode in depth-first order; a node without
        /// children returns a one-element collection holding itself. A fresh collection is built at
        /// every level, so the work grows with tree size times depth.
        /// </summary>
        private ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection GetDescendents(ComponentArt.Win.DataVisualization.Charting.TreeMapNode parentNode)
        {
            if (parentNode.Children.Count == 0)
            {
                ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection temp = new ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection();
                temp.Add(parentNode);
                return temp;
            }

            ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection returnValue = new ComponentArt.Win.DataVisualization.Charting.TreeMapNodeCollection();
            foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapNode childNode in parentNode.Children)
            {
                foreach (ComponentArt.Win.DataVisualization.Charting.TreeMapNode innerNode in GetDescendents(childNode))
                {

                    returnValue.Add(innerNode);
                }
            }
            return returnValue;
        }
    }
}
