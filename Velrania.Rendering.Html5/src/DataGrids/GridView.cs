/*
 * Emits the markup and script for a data grid. RenderParts opens an absolutely positioned
 * container div at the grid's scaled position and size. BuildScripts then appends a script that
 * waits until the dashboard raises 'preloaded', builds a JSON definition of styles, visible
 * columns, row cells and optional per-row drill-through targets, and hands it to a client-side
 * Velrania.Controls.DataGrid. The container div is left open: ContainsRenderChildren returns true
 * and GetClosingString supplies the closing tag. A dashboard drill-through target is resolved
 * through services taken from a shared Autofac container.
 */
using Autofac;
using Velrania.Gallery;
using Velrania.Rendering.Common;
using Velrania.Rendering.Html5.Common;
using Velrania.Server;
using Velrania.Server.Core.Interfaces;
using System.Text;
using System.Windows;
using System.Linq;
using System.Reflection;
using System;
using System.Windows.Media;
using Velrania.Runtime;
using System.Globalization;
using ComponentArt.Html5.DataVisualization;
using System.Collections.Generic;


namespace Velrania.Rendering.Html5.DataGrids
{
    public class GridView : RenderableControl
    {
        #region locals
        /// <summary>
        /// RenderContext
        /// </summary>
        private RenderContext context;
        /// <summary>
        /// Captured Outer Div ID for the grid.
        /// </summary>
        private string overrideId = null;

        #region container
        /// <summary>
        /// Built on first access and then shared by every GridView; it holds the modules registered
        /// from ModuleRegistration's assembly.
        /// </summary>
        private static Autofac.IContainer container;
        private static readonly object containerLock = new object();
        private static Autofac.IContainer Container
        {
            get
            {
                lock (containerLock)
                {
                    if (container == null)
                    {
                        var builder = new Autofac.ContainerBuilder();
                        builder.RegisterAssemblyModules<ModuleRegistration>(
                            typeof(ModuleRegistration).Assembly
                            );
                        container = builder.Build();
                    }
                    return container;
                }
            }
        }
        #endregion
        #endregion

        #region interface members
        /// <summary>
        /// Returns the id of the div that ends up being overriden if not null.
        /// </summary>
        /// <returns></returns>
        public override string GetOutputId() { return overrideId; }

        /// <summary>
        /// Returning true, together with GetClosingString, lets RenderParts leave its container div
        /// open for children.
        /// </summary>
        public override bool ContainsRenderChildren() { return true; }
        public override string GetClosingString()
        {
            return "</div><!-- Manually closing GridView -->";
        }


        #endregion

        #region IRenderable implementation

        /// <summary>
        /// Render the Parts of the Control.  
        /// </summary>
        /// <param name="rContext"></param>
        /// <returns></returns>
        public override string RenderParts(RenderContext rContext)
        {
            context = rContext;

            var oid = context.DivId;
            // For DivId "g1", a partial load gives id "repl_g1" and container "repl_g1_Container",
            // while overrideId stays "g1_outerDiv".
            var id = (context.IsPartialLoad ? "repl_" : "") + oid;

            return RenderParts(context, id, oid, context.IsPartialLoad);

        }
        /// <summary>
        /// Render Parts
        /// </summary>
        /// <param name="rContext"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private string RenderParts(RenderContext rContext, string id, string oid, bool partial)
        {
            var element = this.context.Element;
            var gel = this.context.RootElement;
            var parentDiv = this.context.ParentDiv;

            overrideId = oid + "_outerDiv";

            // An element that is not a ComponentArt GridView falls through to an empty string.
            var o = element as ComponentArt.Win.DataVisualization.DataGrids.GridView;

            if (o != null)
            {
                // The device pixel ratio is truncated and kept at least 1, so both 0.5 and 1.5
                // become 1.
                int ratio = (int)Math.Max(1, idd.DevicePixelRatio);
                double scale = Scale(ratio, false);
                Point offset;
                try
                {
                    // TransformToVisual throws when the grid and the parent div share no visual
                    // tree. The message then goes into an HTML comment inside a bare opening div,
                    // which GetClosingString's tag matches.
                    offset = Scale(o.TransformToVisual(parentDiv).Transform(new Point(0, 0)));
                }
                catch (Exception ex)
                {
                    return "<div><!-- " + ex.Message + " -->";
                }
                int width = (int)Math.Round(Scale(o.ActualWidth));
                int height = (int)Math.Round(Scale(o.ActualHeight));
                var sb = new StringBuilder();
                sb.Append("<div");
                sb.Append(" id=\"" + id + "_Container\"");
                if (IsLightStyle(rContext.GalleryElement as GridViewBaseGalleryElement, o)) sb.Append(" class=\"accent\"");
                sb.Append(" style=\"");
                sb.Append("position:absolute;");
                sb.Append("left:" + offset.X.ToString(CultureInfo.InvariantCulture) + "px;");
                sb.Append("top:" + offset.Y.ToString(CultureInfo.InvariantCulture) + "px;");
                sb.Append("width:" + width + "px;");
                sb.Append("height:" + height + "px;");
                // The font size follows the scaled 10px but is capped at 12px.
                sb.Append("font-size:" + Math.Min(12, Math.Round(Scale(10))) + "px;");
                sb.Append("\"");
                sb.Append(">");

                // The script is placed inside the still-open container div.
                sb.Append(BuildScripts(id, rContext.GalleryElement as GridViewBaseGalleryElement, o, scale));
                return sb.ToString();
            }

            return "";
        }

        #endregion

        /// <summary>
        /// The grid counts as light when the sum of its foreground's channels is below that of the
        /// gray reference: 0x77 gives 3 × 119 = 357, so a black foreground (sum 0) adds the
        /// "accent" class and a white one (765) does not. A foreground that is not a SolidColorBrush
        /// counts as not light.
        /// </summary>
        public bool IsLightStyle(GridViewBaseGalleryElement gve, ComponentArt.Win.DataVisualization.DataGrids.GridView gv)
        {
            var darkFromBorder = Color.FromArgb(0xff, 0x77, 0x77, 0x77);
            var brush = gv.Foreground as SolidColorBrush;
            if (brush == null) return false;
            var foregroundColor = brush.Color;

            return (darkFromBorder.R + darkFromBorder.G + darkFromBorder.B) > (foregroundColor.R + foregroundColor.G + foregroundColor.B);
        }

        public string BuildScripts(string id, GridViewBaseGalleryElement gve, ComponentArt.Win.DataVisualization.DataGrids.GridView gv, double scale)
        {
            // Formats text cells and delta amounts in the gallery element's language.
            var conv = new GridViewFormatConverter() { Language = gve.Language };

            var f = new StringBuilder();
            f.Append("<script type=\"text/javascript\">");
            // The definition is only built in the browser once the dashboard element raises
            // 'preloaded', through a jQuery binding.
            f.Append("$(\"#dashboard\").bind('preloaded', function() {\n");
            f.Append("window." + id + "_def = {");
            
            // Styles
            var accentColor = "#fff";
            // Accent and microchart colors use the first "Charting/DataPoints" palette color, with
            // alpha scaled from 0–255 to 0–1 (255 gives 1). Without a palette, both stay #fff.
            if (gv.EffectivePalette != null)
            {
                var wColor = gv.EffectivePalette.GetColors("Charting", "DataPoints", 1)[0];
                accentColor = XamlToHtmlHelper.GetColorString(wColor, 1);
            }
            // The three gauge colors default to these literals. A palette overrides them with its
            // three "Gauges" colors in reverse order, so cs[2] lands first.
            string[] ac = new string[] { "#ae0505", "#ac8901", "#007c00" };
            Color[] cs;
            if (gv.EffectivePalette != null)
            {
                cs = gv.EffectivePalette.GetColors("Gauges", "", 3);
                ac[0] = XamlToHtmlHelper.GetColorString(cs[2], 1);
                ac[1] = XamlToHtmlHelper.GetColorString(cs[1], 1);
                ac[2] = XamlToHtmlHelper.GetColorString(cs[0], 1);
            }

            f.Append("\"styles\": {");
            f.Append("\"accent\": \"" + accentColor + "\",");
            f.Append("\"microchart\": \"" + accentColor + "\",");
            f.Append("\"gauges\": " + ac.Serialize());
            f.Append("}\n");

            // Columns
            var cols = gve.ColumnDefinitions.Where(cd => { return cd.IsVisible; });
            f.Append(", \"columns\": [");
            foreach (var c in cols)
            {
                if (c != cols.First()) f.Append(",");
                // Type names are sent in lower case, with "column" renamed, so "Column" becomes
                // "bar".
                var t = c.ColumnType.ToLower();
                if (t == "column") t = "bar";
                f.Append("{");
                f.Append("\"text\": " + c.Title.Serialize() + ",");
                f.Append("\"type\": \"" + t + "\"");
                f.Append("}");
            }
            f.Append("]\n");

            // Rows
            f.Append(", \"rows\": [");
            if (gve.GridData != null)
            {
                // Language must be a culture name that CultureInfo accepts, or the constructor
                // throws before any row is written.
                var ci = new System.Globalization.CultureInfo(gve.Language);
                foreach (object[] row in gve.GridData)
                {
                    // Rows are separated by reference comparison with the first row; a null
                    // GridData writes an empty rows array.
                    if (row != gve.GridData[0]) f.Append(",");
                    f.Append("[");
                    foreach (var c in cols)
                    {

                        // A cell is found by its column's position among all column definitions,
                        // not among the visible ones, so hidden columns are skipped in place. With
                        // A hidden and B, C visible, row [a, b] yields b for B and null for C,
                        // since index 2 is past its end.
                        var index = gve.ColumnDefinitions.IndexOf(c);
                        var value = (row.Length > index) ? row[index] : null;
                        if (c != cols.First()) f.Append(",");
                        f.Append("{");

                        // Chart cells send only the Y value of each point, as an array.
                        if (value is List<GridViewChartColumnDataContext>)
                        {
                            // Making the assumption here that we only need the Y-values.  Not currently
                            // expecting more than this, but if we ever do, we'll need to pass in more stuff.
                            var l = value as List<GridViewChartColumnDataContext>;
                            f.Append("\"value\": " + (l.Select(g => { return (object)g.Y; })).ToArray().Serialize());
                        }
                        else
                        {
                            f.Append("\"value\": " + value.Serialize());
                        }

                        if (value is DeltaDataItem)
                        {
                            var d = value as DeltaDataItem;
                            // A delta adds a text made of the absolute difference and the absolute
                            // ratio. Value 300 and Comparison 100 give 200, formatted by
                            // NumberFormat, plus "(200%)". A Comparison of 0 forces the ratio to
                            // 1, shown as 100%.
                            var del = d.Value - d.Comparison;
                            var per = d.Comparison == 0 ? 1 : del / d.Comparison;
                            del = Math.Abs(del);
                            per = Math.Abs(per);

                            var sConv = conv.Convert(del, typeof(string), d.NumberFormat, ci) as string;
                            f.Append(", \"text\": " + (sConv + " (" + Math.Round(per * 100) + "%)").Serialize());
                        }
                        else if (c is GridViewTextColumnDefinition
                            && !string.IsNullOrEmpty((c as GridViewTextColumnDefinition).StringFormat))
                        {
                            // Text columns with a StringFormat also send the formatted text next
                            // to the raw value.
                            var sConv = conv.Convert(value, typeof(string), (c as GridViewTextColumnDefinition).StringFormat, ci) as string;
                            f.Append(", \"text\": " + sConv.Serialize());
                        }
                        f.Append("}");
                    }
                    f.Append("]");
                }
            }
            f.Append("]\n");

            // DrillContexts
            if (gve is GridViewBaseGalleryElement)
            {
                var gel = gve as GridViewBaseGalleryElement;
                var dts = gel.DrillThroughSchema;
                // Drill-through is set up only when a schema exists, and a target dashboard name
                // takes priority over a target URI.
                if (dts != null)
                {
                    DrillThroughSettings settings = null;
                    IEnumerable < DashboardParameter > parameters = null;

                    if (!string.IsNullOrEmpty(dts.TargetDashboardName))
                    {
                        // The lifetime scope lasts only while the user and the dashboard GUID are
                        // resolved. If no GUID is found, settings stays null and no drillcontexts
                        // are written.
                        using (var scope = Container.BeginLifetimeScope())
                        {
                            var authServ = scope.Resolve<IAuthenticationTokenService>();
                            var userId = authServ.ResolveUserId(idd.Token);
                            var csServ = scope.Resolve<IDashboardService>();
                            var guid = csServ.ResolveGuidFromPath(userId, dts.TargetDashboardHub, dts.TargetDashboardGroup, dts.TargetDashboardName);
                            if (!string.IsNullOrEmpty(guid))
                            {
                                settings = new DrillThroughSettings { DashboardGuid = guid, Id = id, IsEnabled = true, ShowOverlay = false, ShowHighlight = true };
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(dts.TargetUri))
                    {
                        settings = new DrillThroughSettings
                        {
                            Id = id,
                            IsEnabled = true,
                            ShowOverlay = false,
                            ShowHighlight = true
                        };

                        // Parameters from every element that provides dashboard parameters are
                        // gathered once with ToList and reused for each row's URI.
                        parameters = (from o in gel.DataProvider.Dashboard.AllElements.OfType<IProvideDashboardParameters>()
                                      from p in o.GetDashboardParameters(true)
                                      select p).ToList();

                    }

                    // Writes one drill context per row, in row order, with ids such as
                    // "<id>_row_0" and "<id>_row_1".
                    if (settings != null && gve.GridData != null)
                    {
                        f.Append(", \"drillcontexts\": [");
                        int index = 0;
                        foreach (object[] row in gve.GridData)
                        {
                            if (row != gve.GridData[0]) f.Append(",");
                            var columnSettings = new DrillThroughSettings
                            {
                                Id = settings.Id + "_row_" + index,
                                IsEnabled = settings.IsEnabled,
                                ShowOverlay = settings.ShowOverlay,
                                ShowHighlight = settings.ShowHighlight,
                            };
                            // Dashboard targets carry the GUID and the row's mapped parameters;
                            // URI targets carry only the formatted URI.
                            if (!string.IsNullOrEmpty(settings.DashboardGuid))
                            {
                                columnSettings.DashboardGuid = settings.DashboardGuid;
                                columnSettings.DashboardParams = GetDashboardParameters(gve, dts, row);
                            }
                            else
                            {
                                columnSettings.Uri = dts.FormatUri(dts.TargetUri, parameters, row);
                            }
                            f.Append(columnSettings.Serialize());

                            ++index;
                        }
                        f.Append("]\n");
                    }
                }
            }

            f.Append("};\n");
            // The options point at the definition and at the container div, so window.<id>_def
            // must be assigned first, then the control is created and initialised in that order.
            f.Append("window." + id + "_options = { id:\"" + id + "\",json:window." + id + "_def,parent:\"" + id + "_Container\"};\n");
            f.Append("window." + id + " = new Velrania.Controls.DataGrid(window." + id + "_options);\n");
            f.Append("window." + id + ".init();\n");
            f.Append("});");
            f.Append("</script>");

            return f.ToString();
        }

        /// <summary>
        /// Builds the parameter map for one row from the schema's mappings. A mapping whose source
        /// yields null adds no entry, and a repeated destination key keeps the last value.
        /// </summary>
        private static Dictionary<string, object> GetDashboardParameters(GridViewBaseGalleryElement element, DrillThroughDashboardSchema dtSchema, object[] row)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (DrillThroughDashboardSchema.MappingItem mappingItem in dtSchema.Mappings)
            {
                if (mappingItem.Source.ParameterSource == null)
                {
                    // A missing parameter source is looked up by matching an element Id to
                    // Source.ObjectName and stored on the mapping, so later rows and renders reuse
                    // it. If nothing matches, it stays null and is looked up again next time.
                    mappingItem.Source.ParameterSource = (element.DataProvider.Dashboard.AllElements.Where(o => ((IGalleryElement)o).Id == mappingItem.Source.ObjectName).FirstOrDefault() as IProvideDashboardParameters);
                }
                object value = mappingItem.Source.GetValue(row);
                if (value != null)
                {
                    // Keys join the destination object and name, so "Chart1" and "Region" give
                    // "Chart1.Region".
                    string key = string.Format("{0}.{1}", mappingItem.DestinationObjectName, mappingItem.DestinationName);
                    dictionary[key] = value;
                }
            }

            return dictionary;
        }
    }
}
