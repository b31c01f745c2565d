/*
 * Builds the HTML fragment for a scorecard-style navigation grid. RenderParts renders the
 * enclosing dashboard panel while its inner content is hidden, then adds an absolutely positioned
 * container div sized to that content, followed by the script from BuildScripts. BuildScripts
 * writes the selected key, the palette colours, the column list and the node tree into a
 * window-level definition object. BuildTreeString produces that tree recursively. Once the
 * dashboard raises 'preloaded', the script creates a browser Scorecard control inside the
 * container.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ComponentArt.Html5.DataVisualization;
namespace Velrania.Rendering.Html5.Gallery
{
    using System.Collections.ObjectModel;
    using System.Globalization;

    using ComponentArt.Win.DataVisualization;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Utils;

    using Velrania.Gallery;

    public class NavigationGrid : Velrania.Rendering.Common.RenderableControl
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

            // The content is fully transparent only while the panel renderer runs, so that
            // renderer sees the panel without it. Opacity is then set back to 1, not to whatever
            // it was before.
            var template = panel.Content as FrameworkElement;
            template.Opacity = 0.0;

            var r = new Velrania.Rendering.Html5.Common.DashboardPanel
            {
                idd = this.idd
            };
            // This changes the caller's context object in place: DivId gains a "_panel" suffix and
            // Element becomes the panel, and both values stay after this method returns.
            context.DivId = context.DivId + "_panel";
            context.Element = panel;
            sb.Append(r.RenderParts(context));

            template.Opacity = 1.0;

            // The left position is the content's offset inside the panel. The top is then replaced
            // with a fixed scaled 33, whatever the content's real offset is.
            var position = this.Scale(template.TransformToVisual(panel).Transform(new Point(0, 0)));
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
            // The font size is the scaled 10, rounded and capped at 12. For example, if Scale(10)
            // returned 8.4 the result is 8px, and if it returned 15 the result is 12px.
            sb.Append("font-size:" + Math.Min(12, Math.Round(this.Scale(10))) + "px;");
            sb.Append("\"></div>");

            sb.Append(this.BuildScripts(id, context.GalleryElement as Velrania.Gallery.NavigationGrid, panel.EffectivePalette, this.Scale(1)));

            return sb.ToString();
        }

        /// <summary>
        /// Compares channel sums against a fixed gray whose channels add up to 357. A white
        /// foreground (765) gives false and a black one (0) gives true. A null panel counts as not
        /// light. The colour is read only from a SolidColorBrush foreground.
        /// </summary>
        public bool IsLightStyle(DashboardPanel panel)
        {
            if (panel == null)
            {
                return false;
            }

            System.Windows.Media.Color accent = System.Windows.Media.Color.FromArgb(255, 119, 119, 119);
            var brush = panel.Foreground as System.Windows.Media.SolidColorBrush;
            if (brush == null)
            {
                return false;
            }

            System.Windows.Media.Color color = brush.Color;
            return (accent.R + accent.G + accent.B) > (color.R + color.G + color.B);
        }

        public string BuildScripts(string id, Velrania.Gallery.NavigationGrid ng, Palette palette, double scale)
        {
            var sb = new StringBuilder();

            string accent_color = "#fff";
            if (palette != null)
            {
                System.Windows.Media.Color c = palette.GetColors("Charting", "DataPoints", 1)[0];

                accent_color = XamlToHtmlHelper.GetColorString(c, 1);
            }

            string[] gauge_colors = new string[] { "#ae0505", "#ac8901", "#007c00" };
            if (palette != null)
            {
                System.Windows.Media.Color[] colors = palette.GetColors("Gauges", "", 3);

                // The palette's three gauge colours are written in reverse order: palette colour 2
                // goes to slot 0 and colour 0 goes to slot 2. Alpha is turned into a 0..1
                // fraction, so 255 becomes 1.
                gauge_colors[0] = XamlToHtmlHelper.GetColorString(colors[2], 1);
                gauge_colors[1] = XamlToHtmlHelper.GetColorString(colors[1], 1);
                gauge_colors[2] = XamlToHtmlHelper.GetColorString(colors[0], 1);
            }

            sb.Append("<script type=\"text/javascript\">");

            // The body runs only after the dashboard element raises 'preloaded', so the container
            // div emitted earlier already exists when the control looks up its parent.
            sb.Append("$(\"#dashboard\").bind('preloaded', function() {\n");

            sb.Append("window." + id + "_def = {");

            sb.Append("\"selectedKey\": " + Velrania.Rendering.Common.JsonHelper.Serialize(ng.SelectedKey) + "\n");

            sb.Append(", \"styles\": {");
            sb.Append("\"accent\": \"" + accent_color + "\",");
            sb.Append("\"gauges\": " + Velrania.Rendering.Common.JsonHelper.Serialize(gauge_colors));
            sb.Append("}\n");

            // Column 0 is always a localized text column for the category label, and the defined
            // columns follow it. So a node's data entry i belongs to ColumnDefinitions[i], which
            // is grid column i+1.
            sb.Append(", \"columns\": [");

            sb.Append("{");
            sb.Append("\"text\": " + Velrania.Rendering.Common.JsonHelper.Serialize(ng.GetLocalizedString("Category")) + ",");
            sb.Append("\"type\": \"text\"");
            sb.Append("}");

            foreach (ScoreCardColumnDefinition sccd in ng.ColumnDefinitions)
            {
                sb.Append(",");

                // Column types are lowercased and "column" is renamed: "Value" becomes "value" and
                // "Column" becomes "bar".
                string typestring = sccd.ColumnType.ToLower();
                if (typestring == "column")
                {
                    typestring = "bar";
                }

                sb.Append("{");
                sb.Append("\"text\": " + Velrania.Rendering.Common.JsonHelper.Serialize(sccd.Title) + ",");
                sb.Append("\"type\": " + Velrania.Rendering.Common.JsonHelper.Serialize(typestring));
                sb.Append("}");
            }

            sb.Append("]\n");

            sb.Append(", \"items\": ");

            this.BuildTreeString(ng, ng.GetNodes(), sb);

            sb.Append("};\n");

            sb.Append("window." + id + " = new Velrania.Controls.Scorecard({ id: \"" + id + "\", json: window." + id + "_def, parent: \"" + id + "_Container\", minHeight: " + this.Scale(150) + ", icons: " + Velrania.Rendering.Common.JsonHelper.Serialize(ng.ShowIcons) + " });\n");
            sb.Append("window." + id + ".init();\n");

            sb.Append("});</script>");

            return sb.ToString();
        }

        /// <summary>
        /// Appends a JSON array of nodes and recurses into children. Null or empty input still
        /// gives "[]", so the result can always follow a property name. A comma goes before every
        /// node except the first.
        /// </summary>
        public void BuildTreeString(Velrania.Gallery.NavigationGrid ng, Collection<TreeListDataItem> nodes, StringBuilder sb)
        {
            sb.Append("[\n");

            if (nodes != null && nodes.Count > 0)
            {
                CultureInfo ci = new CultureInfo(ng.Language);
                GridViewFormatConverter gvfc = new GridViewFormatConverter();

                int index = 0;
                foreach (TreeListDataItem node in nodes)
                {
                    if (index > 0)
                    {
                        sb.Append(",");
                    }

                    sb.Append("{ \"key\": " + Velrania.Rendering.Common.JsonHelper.Serialize(node.Key) + "\n");
                    sb.Append(", \"value\": " + Velrania.Rendering.Common.JsonHelper.Serialize(node.Label) + "\n");

                    if (node.Data is ScoreCardItem)
                    {
                        sb.Append(", \"data\": [");

                        int i = 0;
                        foreach (DeltaDataItem ddi in ((ScoreCardItem)node.Data).Data)
                        {
                            if (i > 0)
                            {
                                sb.Append(",");
                            }

                            sb.Append("{");

                            sb.Append("\"value\": " + Velrania.Rendering.Common.JsonHelper.Serialize(ddi));

                            // format using the converter
                            ScoreCardColumnDefinition sccd = ng.ColumnDefinitions[i];
                            // A Value column gets a text field only when the column has a
                            // StringFormat. Even then, the item's own NumberFormat drives the
                            // conversion, using the culture built from the grid's Language.
                            if (sccd.ColumnType == "Value")
                            {
                                if (!string.IsNullOrEmpty(sccd.StringFormat))
                                {
                                    string value = gvfc.Convert(ddi.Value, typeof(string), ddi.NumberFormat, ci) as string;
                                    sb.Append(", \"text\": " + Velrania.Rendering.Common.JsonHelper.Serialize(value));
                                }
                            }
                            else if (ddi is DeltaDataItem)
                            {
                                var item = ddi as DeltaDataItem;
                                // Other column types show the unsigned change against Comparison
                                // together with its percentage. For example, Value 80 and
                                // Comparison 100 give a delta of 20, shown as the formatted 20
                                // followed by "(20%)".
                                double delta = item.Value - item.Comparison;
                                // A zero comparison would divide by zero, so the ratio is set to 1
                                // and shows as 100%.
                                double pct = (item.Comparison == 0 ? 1 : delta / item.Comparison);
                                delta = Math.Abs(delta);
                                pct = Math.Abs(pct);

                                string value = gvfc.Convert(delta, typeof(string), item.NumberFormat, ci) as string;
                                sb.Append(", \"text\": " + Velrania.Rendering.Common.JsonHelper.Serialize(value + " (" + Math.Round(pct * 100) + "%)"));
                            }

                            sb.Append("}");
                            i++;
                        }

                        sb.Append("]\n");
                    }

                    if (node.Children != null && node.Children.Any())
                    {
                        sb.Append(", \"items\": ");
                        this.BuildTreeString(ng, node.Children, sb);
                    }

                    sb.Append("}\n");

                    index++;
                }
            }

            sb.Append("]\n");
        }
    }
}
