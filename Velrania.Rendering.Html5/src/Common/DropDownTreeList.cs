/*
 * Renders a drop-down tree list as an absolutely positioned div showing a bitmap of the control,
 * overlaid by a transparent native select whose options are the tree items, indented by depth.
 * Choosing an option calls VelraniaRuntime.setFilter with the gallery element's id and the item
 * key. RenderParts captures the bitmap with children hidden, scales position and size, and joins
 * BuildDiv and BuildSelect; a partial load adds "repl_" ids and a replace-div script.
 * GridViewBindingEvaluator and GetBindingResult read a binding path from an object through a WPF
 * dependency property.
 */
using ComponentArt.Win.DataVisualization;
using System.Text;
using System.Windows;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Rendering.Common;
using System.Windows.Media;
using System.Windows.Input;
using Velrania.Gallery;
using System.Windows.Data;
using System.Windows.Controls;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Net;

namespace Velrania.Rendering.Html5.Common
{
    public class DropDownTreeList : RenderableControl
    {
        private string outputId = null;

        public override bool ContainsRenderChildren() { return false; }

        public override string GetOutputId() { return outputId; }

        public override string RenderParts(RenderContext context)
        {
            var id = (context.IsPartialLoad ? "repl_DropDownTreeList_" : "DropDownTreeList_") + context.GalleryElement.Id; // Id

            // GetOutputId returns null until RenderParts has run.
            outputId = id;

            var ret = RenderParts(context, id);
            var partial = "";
            if (context.IsPartialLoad) partial = ConstructReplaceDivScript("DropDownTreeList_" + context.GalleryElement.Id, id);

            return ret + partial;
        }

        private string RenderParts(RenderContext context, string id)
        {
            var ddtl = (ComponentArt.Win.DataVisualization.Common.DropDownTreeList)context.Element;
            SetOpacityOnChildren(ddtl, 0);
            var imageFileName = Cache.CreateKey("dropdowntreelist_" + id + "_", ".png", idd.CreateCacheKey(false));
            var cache = CacheFactory.GetCache();
            // The bitmap is taken while children are at opacity 0 and stored under a cache key;
            // its request path becomes the div's background image.
            idd.ImageData.Add(new DashboardImage(imageFileName, ExportToByteArray(RenderToBitmap(ddtl))));
            var xy = Scale(ddtl.TransformToVisual(context.ParentDiv).Transform(new Point(0, 0)));
            var f = Scale(new Rect() { Width = ddtl.ActualWidth, Height = ddtl.ActualHeight });
            SetOpacityOnChildren(ddtl, 1);
            return
                BuildDiv(id, cache.GetRequestPath(imageFileName), xy, f)
                + BuildSelect(context, id, context.GalleryElement.Id);
        }

        /// <summary>
        /// Evaluates a binding by attaching it to a private dependency property of a detached
        /// element.
        /// </summary>
        public class GridViewBindingEvaluator : FrameworkElement
        {
            private static readonly DependencyProperty ValueProperty
                = DependencyProperty.Register("Value", typeof(object),
                typeof(GridViewBindingEvaluator), null);

            private Binding _binding;

            public object Value
            {
                get
                {
                    // Each read clears the value and binds again, so the result reflects the
                    // source at the moment of the read.
                    Value = DependencyProperty.UnsetValue;
                    SetBinding(ValueProperty, _binding);
                    return GetValue(ValueProperty);
                }
                private set
                {
                    SetValue(ValueProperty, value);
                }
            }

            public GridViewBindingEvaluator(Binding binding)
            {
                _binding = binding;
            }
        }

        /// <summary>
        /// Returns the value at b's path on o, or o itself when either is null or evaluating the
        /// binding throws. Only b.Path is used, with o as the source.
        /// </summary>
        internal static object GetBindingResult(object o, Binding b)
        {
            if (o != null && b != null)
            {
                try
                {
                    var pathEval = new GridViewBindingEvaluator(new Binding() { Path = new System.Windows.PropertyPath(b.Path), Source = o });
                    if (pathEval != null)
                    {
                        return pathEval.Value;
                    }
                }
                catch { }
            }
            return o;
        }

        public string BuildSelect(RenderContext context, string id, string geId)
        {
            var ddtl = (ComponentArt.Win.DataVisualization.Common.DropDownTreeList)context.Element;

            var str = new StringBuilder();
            // The select is fully transparent and given the control's scaled size, covering the
            // div that shows the image.
            str.Append("<select style=\"opacity:0;width:" + Scale(ddtl.ActualWidth) + "px;height:" + Scale(ddtl.ActualHeight) + "px;\" id=\"" + id + "_select\" ");
            // isDropDownOpen is set on mouse down and cleared on blur. A change sends
            // "<geId>.SelectedItem" with the option value, which is the item Key.
            str.Append(" onmousedown=\"javascript:window.isDropDownOpen=true;\" onblur=\"javascript:window.isDropDownOpen=false;\" onchange=\"javascript:VelraniaRuntime.setFilter('" + geId + ".SelectedItem', this.value);\"");
            str.Append(">");
            var s = "&nbsp;&nbsp;";
            var zwj = "&zwj;"; // Zero with joiner to avoid no trim of the nbsp.
            foreach (var item in ddtl.Items)
            {
                // Only TreeListDataItem entries become options; other items are skipped.
                if (item is TreeListDataItem)
                {
                    var ti = item as TreeListDataItem;
                    var dl = ((ComponentArt.Win.DataVisualization.Common.TreeList)ddtl.GetTreeList()).GetHierarchyDepth(item);
                    var prefix = zwj; // Zero with joiner to avoid no trim of the nbsp.
                    // The indent is two non-breaking spaces per depth level plus one more pair, so
                    // depth 2 puts the joiner and six spaces before the label.
                    for (int x = 0; x < dl; ++x) prefix += s;

                    // The selected attribute needs a non-null SelectedItem equal to the item.
                    if (ddtl.SelectedItem != null && item == ddtl.SelectedItem)
                    {
                        // selected
                        str.Append("<option value=\"" + WebUtility.HtmlEncode(System.Convert.ToString(ti.Key)) + "\" selected>");
                        str.Append(prefix + s + WebUtility.HtmlEncode(System.Convert.ToString(ti.Label)) + "</option>");
                    }
                    else
                    {
                        str.Append("<option value=\"" + WebUtility.HtmlEncode(System.Convert.ToString(ti.Key)) + "\" >");
                        str.Append(prefix + s + WebUtility.HtmlEncode(System.Convert.ToString(ti.Label)) + "</option>");
                    }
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
            s.Append("top:");
            s.Append(xy.Y);
            s.Append("px;");
            s.Append("left:");
            s.Append(xy.X);
            s.Append("px;");
            s.Append("width:" + wh.Width + "px;height:" + wh.Height + "px; ");
            s.Append("background-image:url(");
            s.Append(imageUrl);
            s.Append(");background-repeat:no-repeat; ");
            // At a device pixel ratio above 1, the background is sized to the scaled CSS width and
            // height, for example "background-size:100px 20px;".
            if (idd.DevicePixelRatio > 1)
            {
                s.Append("background-size:");
                s.Append(wh.Width);
                s.Append("px ");
                s.Append(wh.Height);
                s.Append("px;");
            }
            s.Append("\" ");
            s.Append("class=\"ca-untouchable\">");
            return s.ToString();
        }
    }
}
