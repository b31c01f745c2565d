/*
 * Renders a tree list as a scrollable HTML panel. A content snapshot becomes a cached background
 * image, and a transparent clickable div is laid over each realized item row to set the list's
 * SelectedItem filter to that item's key. The public RenderParts picks the output id, records it
 * for GetOutputId, and appends a replacement script on partial loads. The private overload hides
 * the child visuals while snapshotting, then assembles the outer div, the viewport and content
 * divs, the scrollbars and the client scripts. GetBindingResult and GridViewBindingEvaluator read
 * each item's key by evaluating a WPF binding on the list's key path.
 */
using ComponentArt.Html5.DataVisualization;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;
using Newtonsoft.Json;
using Velrania.Rendering.Common;
using Velrania.Runtime;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TN = ComponentArt.Win.DataVisualization.TimeNavigator;

namespace Velrania.Rendering.Html5.Common
{
    public class TreeList : RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return false;
        }

        /// <summary>
        /// Holds the id from the most recent render; GetOutputId returns null until RenderParts has
        /// run.
        /// </summary>
        private string outputId;

        public override string GetOutputId()
        {
            return this.outputId;
        }

        public override string RenderParts(RenderContext context)
        {
            var id = context.DivId;

            // On a partial load the id gets a prefix; for example, tl1 becomes repl_tl1. Every div
            // and window variable below uses this prefixed id.
            var outputId = (context.IsPartialLoad ? "repl_" : "") + id;
            this.outputId = outputId;

            var geId = context.GalleryElement == null ? "" : context.GalleryElement.Id;

            string txt = this.RenderParts(context, outputId, geId);
            string replaceDiv = "";
            if (context.IsPartialLoad)
            {
                // Only on partial loads is the replacement script appended, built from the plain
                // id and the prefixed id.
                replaceDiv = this.ConstructReplaceDivScript(id, outputId);
            }


            return txt + replaceDiv;
        }

        private string RenderParts(RenderContext context, string id, string geId)
        {
            var c = (ComponentArt.Win.DataVisualization.Common.TreeList)context.Element;

            // temporarily set opacity to 0 so that it doesn't visibly flicker when we re-render without scrollbars
            this.SetOpacityOnChildren(c, 0);
            
            // Truncated to a whole number, at least 1: a ratio of 1.5 gives 1, 2.0 gives 2, and
            // 0.75 gives 1.
            int devicePixelScale = (int)Math.Max(1, ApplicationSettings.CurrentSettings.DevicePixelRatio);

            // The integer device scale goes through the renderer's Scale and is passed to the
            // snapshot as its scaling factor.
            double scaling = Scale((double)devicePixelScale, false);

            // cache the background
            Cache cache = CacheFactory.GetCache();
            string imgCacheKey = Cache.CreateKey("treelist_" + id + "_", ".png",
                ApplicationSettings.CurrentSettings.CreateCacheKey(false));

            // A null snapshot still produces the outer div, but no item buttons, scrollbars or
            // scripts.
            var img = ((ITreeListRenderer)c).GetUnSelectedContentSnapshot(scaling);

            if (img != null)
            {
                ApplicationSettings.CurrentSettings.ImageData.Add(new DashboardImage(imgCacheKey, this.ExportToByteArray(img)));
            }

            // compute bounds
            Point absLoc = this.Scale(c.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));

            // The Rect has a default location; only its scaled width and height are used later.
            Rect bounds = this.Scale(new Rect()
            {
                Width = c.ActualWidth,
                Height = c.ActualHeight
            });

            // The children are made visible again once the snapshot and bounds have been taken.
            this.SetOpacityOnChildren(c, 1);

            string div = this.BuildDiv(id, absLoc, bounds);

            // check if image is valid
            if (img != null)
            {
                // determine bg with in device independent pixels (undo pixel scaling)
                // this height and width should be the same as the bounds
                var bgSize = new Rect(0, 0, img.PixelWidth / devicePixelScale, img.PixelHeight / devicePixelScale);

                // render the divs and event handlers
                div += this.BuildButtons(c, cache.GetRequestPath(imgCacheKey), bounds, bgSize, geId, id);

                // scrollbars
                div += this.BuildScrollbars(id, bounds, bgSize);

                // client script
                div += this.BuildScripts(id, bounds, bgSize);
            }

            return div;
        }

        /// <summary>
        /// Reads the value at b's path from o by binding a fresh Binding with the same path to o as
        /// its source. It returns o unchanged when o, b or its path is null.
        /// </summary>
        internal static object GetBindingResult(object o, Binding b)
        {
            if (o != null && b != null && b.Path != null)
            {
                GridViewBindingEvaluator eval = new GridViewBindingEvaluator(
                    new Binding() { Path = new PropertyPath(b.Path.Path), Source = o }
                    );

                return eval.Value;
            }

            return o;
        }

        /// <summary>
        /// Emits one transparent absolute div per realized item, each spanning the list's full
        /// width at the item's vertical offset. It also tracks the largest bottom edge and width,
        /// which size the _Content div. The _Content div carries the background image and sits
        /// inside a _Viewport div clipped to the list's bounds, so the scrollbar scripts can scroll
        /// the content within it.
        /// </summary>
        private string BuildButtons(ComponentArt.Win.DataVisualization.Common.TreeList c, string imageUrl, Rect size, Rect bgSize, string geId, string id)
        {
            double height = 0;
            double width = 0;

            StringBuilder sb = new StringBuilder();

            foreach (var e in c.Items)
            {
                // Items with no generated element are skipped, so they get no click target and do
                // not count toward the content extent.
                var ee = c.GetElementForItem(e);

                if (ee != null)
                {
                    // The offset is relative to the tree list, matching the content div's origin.
                    var point = Scale(ee.TransformToVisual(c).Transform(new Point(0, 0)));

                    var edgeheight = Scale(ee.ActualHeight);
                    var edgewidth = Scale(c.ActualWidth);

                    sb.Append("<div class='treelistitem' ");

                    sb.Append("style='cursor:hand;cursor:pointer;color:black;border:0px solid grey;position:absolute;top:");
                    sb.Append(point.Y); sb.Append("px;height:");
                    sb.Append(edgeheight); sb.Append("px;width:");
                    sb.Append(edgewidth); sb.Append("px;'");

                    sb.Append(" onclick=\"javascript:VelraniaRuntime.setFilter('");
                        sb.Append(geId); sb.Append(".SelectedItem', ");
                        // The key is converted to a string, then written as a single-quoted
                        // JavaScript literal with its quotes and backslashes escaped. It is then
                        // HTML-encoded, because it sits inside the double-quoted onclick
                        // attribute; the browser decodes the attribute before the script runs.
                        sb.Append(WebUtility.HtmlEncode(JsonConvert.ToString(
                            Convert.ToString(GetBindingResult(e, new Binding(c.ItemKeyPath))), '\'')));
                        sb.Append(");\"");

                    sb.Append(">");

                    sb.Append("</div>");

                    // Extent example: a row at y 40 with height 20 raises the content height to 60
                    // if it was lower.
                    height = Math.Max(height, point.Y + edgeheight);
                    width = Math.Max(width, edgewidth);
                }
            }

            StringBuilder sb2 = new StringBuilder();

            sb2.Append("<div id=\""); sb2.Append(id); sb2.Append("_Viewport\" ");
                sb2.Append("style=\"");
                    sb2.Append("position:absolute;overflow:hidden;");
                    sb2.Append("left:0;top:0;");
                    sb2.Append("height:"); sb2.Append(size.Height);
                        sb2.Append("px;width:"); sb2.Append(size.Width);
                        sb2.Append("px;");
                sb2.Append("\"");
            sb2.Append(">");

                sb2.Append("<div id=\""); sb2.Append(id); sb2.Append("_Content\" ");
                    sb2.Append("style=\"position:absolute;height:");
                        sb2.Append(height);
                        sb2.Append("px;width:");
                        sb2.Append(width);
                        sb2.Append("px;background-image:url(");
                            sb2.Append(imageUrl);
                            sb2.Append(");");

                        // when we render with high dpi, keep the original size
                        if (ApplicationSettings.CurrentSettings.DevicePixelRatio > 1)
                        {
                            sb2.Append("background-size:");
                            sb2.Append(bgSize.Width); sb2.Append("px ");
                                sb2.Append(bgSize.Height); sb2.Append("px;");
                        }

                        sb2.Append("background-repeat:no-repeat;\">");
                    sb2.Append(sb);
                sb2.Append("</div>");
            sb2.Append("</div>");

            return sb2.ToString();
        }

        /// <summary>
        /// Builds the markup for a vertical scrollbar pinned to the right edge at the list's full
        /// height, and a horizontal one pinned to the bottom at its full width. The client
        /// scrollbar scripts find these by their CSS classes.
        /// </summary>
        public string BuildScrollbars(string id, Rect wh, Rect bg)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class='ca-vertical-scrollbar-container' style='position:absolute;right:0;top:0;height:"
                + wh.Height + "px'>");
            sb.Append("<div class='ca-vertical-scrollbar-track'>"
                + "<div class='ca-vertical-scrollbar-glow'></div>"
                + "<div class='ca-vertical-scrollbar-thumb'>"
                + "<div class='ca-vertical-scrollbar-thumb-middle'></div>"
                + "<div class='ca-vertical-scrollbar-thumb-grip'></div>"
                + "</div></div>");
            sb.Append("</div>");

            StringBuilder sb2 = new StringBuilder();
            sb2.Append("<div class='ca-horizontal-scrollbar-container' style='position:absolute;left:0;bottom:0;width:"
                + wh.Width + "px'>");
            sb2.Append("<div class='ca-horizontal-scrollbar-track'>"
                + "<div class='ca-horizontal-scrollbar-glow'></div>"
                + "<div class='ca-horizontal-scrollbar-thumb'>"
                + "<div class='ca-horizontal-scrollbar-thumb-middle'></div>"
                + "<div class='ca-horizontal-scrollbar-thumb-grip'></div>"
                + "</div></div>");
            sb2.Append("</div>");

            return sb.ToString() + sb2.ToString();
        }

        /// <summary>
        /// Creates the client TreeList object and both scrollbars once the dashboard raises its
        /// preloaded event. Each scrollbar receives the visible size (wh) and the content size
        /// (bg), which determine how far it can scroll.
        /// </summary>
        public string BuildScripts(string id, Rect wh, Rect bg)
        {
            // scripts
            StringBuilder sb = new StringBuilder();
            sb.Append("<script type=\"text/javascript\">");

            sb.Append("$(\"#dashboard\").bind('preloaded', function() {\n");

            sb.Append("window." + id + " = new TreeList();\n");
            sb.Append("window." + id + ".Id = '" + id + "';\n");
            // Scale(1, false) gives the renderer's scale factor for a single unit, for the client
            // script's use.
            sb.Append("window." + id + ".ScaleFactor = " + Scale(1, false).ToString(System.Globalization.CultureInfo.InvariantCulture) + ";\n");

            // srollbars
            sb.Append("window." + id + "_VScrollBar = new ComponentArt_TreeList_VScrollBar('" + id + "'," + wh.Height + "," + bg.Height + ",0,false);\n");
            // Each scrollbar is initialised immediately after it is constructed.
            sb.Append("window." + id + "_VScrollBar.init();\n");

            sb.Append("window." + id + "_HScrollBar = new ComponentArt_TreeList_HScrollBar('" + id + "'," + wh.Width + "," + bg.Width + ",0,false);\n");
            sb.Append("window." + id + "_HScrollBar.init();\n");

            sb.Append("});");

            sb.Append("</script>");
            return sb.ToString();
        }

        /// <summary>
        /// Opens the outer absolutely positioned div at the given location and size; the caller
        /// appends its content.
        /// </summary>
        public string BuildDiv(string id, Point xy, Rect wh)
        {
            var outputVal = new StringBuilder();

            outputVal.Append("<div id=\"");
            outputVal.Append(id);

            outputVal.Append("\" style=\"position:absolute;top:");
            outputVal.Append(xy.Y);

            outputVal.Append("px;left:");
            outputVal.Append(xy.X);

            outputVal.Append("px;width:");
            outputVal.Append(wh.Width);

            outputVal.Append("px;height:");
            outputVal.Append(wh.Height);

            outputVal.Append("px;\" ");

            outputVal.Append("class=\"ca-untouchable\">");

            return outputVal.ToString();
        }

        /// <summary>
        /// Evaluates a binding outside the visual tree by attaching it to a private dependency
        /// property on a temporary element and reading the resulting value.
        /// </summary>
        public class GridViewBindingEvaluator : FrameworkElement
        {
            private static readonly DependencyProperty ValueProperty =
                DependencyProperty.Register("Value", typeof (object), typeof (GridViewBindingEvaluator), null);

            private Binding _binding;

            public GridViewBindingEvaluator(Binding binding)
            {
                _binding = binding;
            }

            public object Value
            {
                get
                {
                    // The property is reset and the binding reapplied on every read, so each
                    // access evaluates the binding again against its source.
                    Value = DependencyProperty.UnsetValue;
                    SetBinding(ValueProperty, _binding);
                    return GetValue(ValueProperty);
                }
                private set { SetValue(ValueProperty, value); }
            }
        }
    }
}
