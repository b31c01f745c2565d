/*
 * Builds the HTML fragment for a selection tree list. The enclosing dashboard panel is rendered
 * with its content hidden, and an absolutely positioned container div is placed over the content's
 * area. A script then fills a window-level definition with the selected key and the node tree.
 * After the dashboard raises 'preloaded', that script creates and initialises a browser TreeList
 * control inside the container.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace Velrania.Rendering.Html5.Gallery
{
    using System.Collections.ObjectModel;

    using ComponentArt.Html5.DataVisualization;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.TimeNavigator;
    using ComponentArt.Win.DataVisualization.Utils;

    using Velrania.Gallery;

    public class SelectionList : Velrania.Rendering.Common.RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string RenderParts(Velrania.Rendering.Common.RenderContext context)
        {
            var sb = new StringBuilder();

            string id = context.GalleryElement.Id;
            var element = context.Element;

            DashboardPanel panel = element
                .WalkVisualTreeBreadthFirst()
                .FirstOrDefault(o => o is DashboardPanel) as DashboardPanel;

            // The content is hidden only while the panel renderer runs and is then set to opacity
            // 1, not to its earlier value.
            var template = panel.Content as FrameworkElement;
            template.Opacity = 0.0;

            var r = new Velrania.Rendering.Html5.Common.DashboardPanel
            {
                idd = this.idd
            };
            // The caller's context is modified in place: its DivId gets a "_panel" suffix and its
            // Element becomes the panel.
            context.DivId = context.DivId + "_panel";
            context.Element = panel;
            sb.Append(r.RenderParts(context));

            template.Opacity = 1.0;

            var position = this.Scale(template.TransformToVisual(panel).Transform(new Point(0, 0)));
            // The top is fixed at a scaled 33; only the left edge comes from the content's offset
            // inside the panel.
            position.Y = this.Scale(33);

            var size = this.Scale(new Size() { Width = template.ActualWidth, Height = template.ActualHeight });

            var bounds = new Rect(position, size);

            sb.Append("<div id=\"");
            sb.Append(id);
            sb.Append("_Container\"");

            if (this.IsLightStyle(panel))
            {
                sb.Append(" class=\"accent\"");
            }

            sb.Append(" style=\"position:absolute;top:");
            sb.Append(bounds.Y.ToString(CultureInfo.InvariantCulture));
            sb.Append("px;left:");
            sb.Append(bounds.X.ToString(CultureInfo.InvariantCulture));
            sb.Append("px;width:");
            sb.Append(bounds.Width.ToString(CultureInfo.InvariantCulture));
            sb.Append("px;height:");
            sb.Append(bounds.Height.ToString(CultureInfo.InvariantCulture));
            sb.Append("px; ");
            sb.Append("background-size:");
            sb.Append(bounds.Width.ToString(CultureInfo.InvariantCulture));
            sb.Append("px ");
            sb.Append(bounds.Height.ToString(CultureInfo.InvariantCulture));
            sb.Append("px;");
            sb.Append("font-size:" + Math.Min(12, Math.Round(this.Scale(10))) + "px;");
            sb.Append("\"></div>");

            sb.Append(this.BuildScripts(id, context.GalleryElement as Velrania.Gallery.SelectionList, this.Scale(1)));

            return sb.ToString();
        }

        public bool IsLightStyle(DashboardPanel panel)
        {
            if (panel == null)
            {
                return false;
            }

            // The accent class depends on channel sums. The gray threshold adds up to 357, so a
            // white foreground (765) gets no class and a black one (0) gets it. A null panel
            // counts as not light, and so does a foreground that is not a SolidColorBrush.
            System.Windows.Media.Color accent = System.Windows.Media.Color.FromArgb(255, 119, 119, 119);
            var brush = panel.Foreground as System.Windows.Media.SolidColorBrush;
            if (brush == null)
            {
                return false;
            }

            System.Windows.Media.Color color = brush.Color;
            return (accent.R + accent.G + accent.B) > (color.R + color.G + color.B);
        }

        public string BuildScripts(string id, Velrania.Gallery.SelectionList sl, double scale)
        {
            var sb = new StringBuilder();
            
            sb.Append("<script type=\"text/javascript\">");
            sb.Append("$(\"#dashboard\").bind('preloaded', function() {\n");

            sb.Append("window." + id + "_def = {");

            sb.Append("\"selectedKey\": " + Velrania.Rendering.Common.JsonHelper.Serialize(sl.SelectedKey));

            sb.Append(", \"items\": ");

            this.BuildTreeString(sl.GetNodes(), sb);

            sb.Append("};\n");

            // The control receives the definition by reference through window.<id>_def, which is
            // assigned just above. That is why the constructor and init must stay after it.
            sb.Append("window." + id + " = new Velrania.Controls.TreeList({ id: \"" + id + "\", json: window." + id + "_def, parent: \"" + id + "_Container\", minHeight: " + this.Scale(150) + ", icons: " + Velrania.Rendering.Common.JsonHelper.Serialize(sl.ShowIcons) + " });\n");
            sb.Append("window." + id + ".init();\n");

            sb.Append("});</script>");

            return sb.ToString();
        }

        /// <summary>
        /// Writes nodes as a JSON array holding only key, value and optional children, recursing
        /// for each level. Null or empty input gives "[]". A comma goes before every node except
        /// the first.
        /// </summary>
        public void BuildTreeString(Collection<TreeListDataItem> nodes, StringBuilder sb)
        {
            sb.Append("[\n");

            if (nodes != null && nodes.Count > 0)
            {
                int index = 0;
                foreach (TreeListDataItem node in nodes)
                {
                    if (index > 0)
                    {
                        sb.Append(",");
                    }

                    sb.Append("{ \"key\": " + Velrania.Rendering.Common.JsonHelper.Serialize(node.Key) + "\n");
                    sb.Append(", \"value\": " + Velrania.Rendering.Common.JsonHelper.Serialize(node.Label) + "\n");
                    
                    // Leaf nodes carry no items property; children are nested only when at least
                    // one exists.
                    if (node.Children != null && node.Children.Any())
                    {
                        sb.Append(", \"items\": ");
                        this.BuildTreeString(node.Children, sb);
                    }

                    sb.Append("}\n");

                    index++;
                }
            }

            sb.Append("]\n");
        }
    }
}
