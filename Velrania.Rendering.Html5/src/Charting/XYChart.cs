/*
 * Builds the markup for one XY chart: a positioned div whose background is a cached bitmap of the
 * chart, plus a script that rebuilds a client-side chart object from serialized series data. The
 * public RenderParts copies the number format and language from the gallery element into fields,
 * then hands off to the private RenderParts, which flattens the chart's series and serializes
 * line, area and bar points into a script array. For bars it also works out the drop shadow and
 * optional per-point drill-through targets, resolved through GetDrillThroughSettings and
 * GetDashboardParameters. Bars that the canvas will draw are hidden while the bitmap is taken and
 * shown again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Velrania.Rendering.Common;
using Velrania.Rendering.Html5.Common;
using Velrania.Runtime;
using Velrania.Server;
using Velrania.Server.Core.Interfaces;
using Autofac;
using ComponentArt.Html5.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Rendering.Html5.Charting
{
    public class XYChart : RenderableControl
    {
        /// <summary>
        /// Used with numberFormat by GetFormattedString, so both must be set before any point is
        /// serialized; it stays "en-US" unless the gallery element supplies a language.
        /// </summary>
        private string language = "en-US";

        #region overrides

        public override bool ContainsRenderChildren() { return true; }

        /// <summary>
        /// Sets the numberFormat and language fields first, because the private overload formats
        /// every point value through GetFormattedString.
        /// </summary>
        public override string RenderParts(RenderContext context)
        {
            string id = context.DivId;
            // In a partial load the markup is built under a "repl_" prefixed name, and the script
            // later calls swapDiv with both names to replace the existing div.
            string oid = (context.IsPartialLoad ? "repl_" : "") + id;

            // Copy over number format and language to execution context
            if (context.GalleryElement != null)
            {
                // Only these three gallery base types carry a NumberFormat; for any other element
                // numberFormat keeps its earlier value.
                if (context.GalleryElement is Velrania.Gallery.TimeChartBase)
                {
                    numberFormat = (context.GalleryElement as Velrania.Gallery.TimeChartBase).NumberFormat;
                }
                else if (context.GalleryElement is Velrania.Gallery.SummaryChartBase)
                {
                    numberFormat = (context.GalleryElement as Velrania.Gallery.SummaryChartBase).NumberFormat;
                }
                else if (context.GalleryElement is Velrania.Gallery.CategoryChartBase)
                {
                    numberFormat = (context.GalleryElement as Velrania.Gallery.CategoryChartBase).NumberFormat;
                }

                if (context.GalleryElement.Language != null)
                {
                    language = context.GalleryElement.Language.ToString();
                }
            }

            return RenderParts(context, oid, id, context.IsPartialLoad);
        }

        #endregion

        #region private members
        /// <summary>
        /// Per-instance format applied to int, double, float and decimal point values; it may still
        /// be null when the gallery element is none of the three chart bases.
        /// </summary>
        private NumberFormat numberFormat;
        /// <summary>
        /// Static, so a single Autofac container is shared by every XYChart instance once it has
        /// been built.
        /// </summary>
        private static IContainer container;
        private static Random random = new System.Random();

        /// <summary>
        /// Builds the container on first use by registering every Autofac module in the assembly
        /// that holds ModuleRegistration; later calls reuse it.
        /// </summary>
        private static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();
                    builder.RegisterAssemblyModules<ModuleRegistration>(typeof(ModuleRegistration).Assembly);
                    container = builder.Build();
                }

                return container;
            }
        }

        /// <summary>
        /// Returns an empty string when the element is not a ComponentArt XYChart; otherwise
        /// returns the div, canvas, overlay div and script built from the chart's current layout,
        /// so the chart must already be measured and arranged.
        /// </summary>
        private string RenderParts(RenderContext context, string id, string oid, bool partial)
        {
            var chart = context.Element as ComponentArt.Win.DataVisualization.Charting.XYChart;

            if (chart != null)
            {
                IGalleryElement element = context.GalleryElement;
                // Null when no drill-through target is configured or resolvable; every
                // drill-through step below is guarded on this.
                DrillThroughSettings ts = GetDrillThroughSettings(element, id);

                IEnumerable<DashboardParameter> prms = null;
                // Dashboard parameters are gathered only for a web address target (no dashboard
                // GUID), because they are used only in FormatUri when building each point's
                // address.
                if (ts != null && String.IsNullOrEmpty(ts.DashboardGuid))
                {
                    prms = ((IDashboardElement)element).DataProvider.Dashboard.AllElements.OfType<IProvideDashboardParameters>()
                        .SelectMany(o => o.GetDashboardParameters(true)).ToList();
                }

                StringBuilder data = new StringBuilder();

                data.Append("[");

                // Main plot area in unscaled chart coordinates; point screen positions are offsets
                // from its corner, so it is added to each one before scaling.
                Rect rect = chart.GetMainAreaScreenRect();

                // default to no tooltop
                string popupType = "none";
                // An X-coordinate popup wins over a data-point popup, and a tracker found in the
                // main area below overrides both.
                if (chart.XCoordinatePopup != null){
                    popupType = "xcoordinate";
                }
                else if (chart.DataPointPopup != null){
                    popupType = "datapoint";
                }

                // Get all the section of the chart we are dealing with
                List<Series> resolvedSeries = new List<Series>();
                // Composite series are flattened one level into their sub-series; members that are
                // not series are ignored, except trackers, which only change the popup type.
                foreach (IXYMainChartAreaMember item in chart.XYChartMainArea)
                {
                    MainChartAreaMember member = (MainChartAreaMember)item;
                    if (member is Series)
                    {
                        resolvedSeries.Add(member as Series);
                    }
                    else if (member is CompositeSeries)
                    {
                        foreach (var subSeries in (member as CompositeSeries).SubSeries)
                        {
                            if (subSeries is Series)
                            {
                                resolvedSeries.Add(subSeries as Series);
                            }
                        }
                    }
                    else if (member is SeriesAnnotationTracker)
                    {
                        popupType = "tracker";
                    }
                    else if (member is SeriesTracker)
                    {
                        popupType = "tracker";
                    }
                }

                // Only BarSeries points are counted here, while the check below accepts any
                // BarSeriesBase. Example: three bar series of four points give 12, which passes
                // the 16-point limit.
                int count = resolvedSeries.Where(s => s is BarSeries).Select(s => s.DataPointCount).Sum();
                bool render = true;
                // If any series is not a bar series, or the count is 0 or above 16, render stays
                // true and the bitmap keeps every bar.
                if (count != 0 && count <= 16 && !resolvedSeries.Any(s => !(s is BarSeriesBase)))
                {
                    // if there are less than 17 points, and all the series are bars, let canvas render these points
                    // if series stack on bars we let html5 render those bars.
                    render = resolvedSeries.Any(s => s is BarSeriesBase && !((BarSeriesBase)s).UsesRectangleTemplate);
                }
                // When false, bars are hidden while the bitmap is taken, the client is told to
                // Animate, and the canvas draws the bars from the Data array instead.
                bool renderPoints = render;

                // Render the actual chart data
                foreach (Series item in resolvedSeries)
                {
                    if (item is LineSeries)
                    {
                        data.Append("{ SeriesType:'Line',");
                        data.Append("SeriesLabel:" + JsonHelper.Serialize(item.Label) + ",");
                        data.Append("Data:[");
                        foreach (DataPoint point in item.DataPoints)
                        {
                            Point pt = point.GetScreenPoint();
                            // Points whose screen position is exactly the origin are skipped.
                            if (pt.X > 0 || pt.Y > 0)
                            {
                                // Example: a main area at (40,10) and a point at (100,50) give
                                // (140,60) before Scale turns it into output pixels.
                                Point p = Scale(new Point(rect.X + pt.X, rect.Y + pt.Y));
                                string label = string.Empty;
                                // The X label is the date for DateTime values, the TimeNode start
                                // for hierarchy time nodes, the node label for other hierarchy
                                // nodes, and ToString otherwise.
                                if (point.X is DateTime)
                                {
                                    DateTime time = (DateTime)point.X;
                                    label = time.ToString("MMM d, yyyy");
                                }
                                else if (point.X is ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)
                                {
                                    var node = (ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)point.X;
                                    if (node.Label is ComponentArt.Win.DataVisualization.Common.TimeNode)
                                    {
                                        var tNode = (ComponentArt.Win.DataVisualization.Common.TimeNode)node.Label;
                                        label = tNode.Start.ToString("MMM d, yyyy");
                                    }
                                    else
                                    {
                                        label = node.Label.ToString();
                                    }
                                }
                                else
                                {
                                    label = point.X.ToString();
                                }
                                // Only points whose scaled X falls inside the main area's
                                // horizontal span are written, so points scrolled or clipped
                                // outside the plot are left out.
                                if (p.X >= Scale(rect.X) && p.X <= Scale(rect.X + rect.Width))
                                {
                                    // Each entry is [x, y, label, formatted value, colour]; the
                                    // "0.##" pattern keeps at most two decimals, so 140.456 is
                                    // written as 140.46.
                                    data.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.##},{1:0.##},{2},{3},'{4}'],", p.X, p.Y, JsonHelper.Serialize(label), JsonHelper.Serialize(GetFormattedString(point.Y)), XamlToHtmlHelper.GetColorString(point.ActualColor, 1d));
                                }
                            }
                        }
                        data.Append("] },");
                    }
                    else if (item is AreaSeries)
                    {
                        // Area points use exactly the same filtering, label rules and entry layout
                        // as line points.
                        data.Append("{ SeriesType:'Area',");
                        data.Append("SeriesLabel:" + JsonHelper.Serialize(item.Label) + ",");
                        data.Append("Data:[");
                        foreach (DataPoint point in item.DataPoints)
                        {
                            Point pt = point.GetScreenPoint();
                            if (pt.X > 0 || pt.Y > 0)
                            {
                                Point p = Scale(new Point(rect.X + pt.X, rect.Y + pt.Y));
                                string label = string.Empty;
                                if (point.X is DateTime)
                                {
                                    DateTime time = (DateTime)point.X;
                                    label = time.ToString("MMM d, yyyy");
                                }
                                else if (point.X is ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)
                                {
                                    var node = (ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)point.X;
                                    if (node.Label is ComponentArt.Win.DataVisualization.Common.TimeNode)
                                    {
                                        var tNode = (ComponentArt.Win.DataVisualization.Common.TimeNode)node.Label;
                                        var time = tNode.Start;
                                        label = time.ToString("MMM d, yyyy");
                                    }
                                    else
                                    {
                                        label = node.Label.ToString();
                                    }
                                }
                                else
                                {
                                    label = point.X.ToString();
                                }
                                if (p.X >= Scale(rect.X) && p.X <= Scale(rect.X + rect.Width))
                                {
                                    data.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.##},{1:0.##},{2},{3},'{4}'],", p.X, p.Y, JsonHelper.Serialize(label), JsonHelper.Serialize(GetFormattedString(point.Y)), XamlToHtmlHelper.GetColorString(point.ActualColor, 1d));
                                }
                            }
                        }
                        data.Append("] },");
                    }
                    else if (item is BarSeries)
                    {

                        data.Append("{ SeriesType:'Bar',");
                        // Orientation is written per bar series as well as on the chart object, in
                        // lower case.
                        data.Append("Orientation:'" + chart.Orientation.ToString().ToLower() + "',");
                        data.Append("SeriesLabel:" + JsonHelper.Serialize(item.Label) + ",");

                        // The shadow is read only from the first point that has a rendered
                        // element; once shadowDepth holds a value, even 0, later points are not
                        // examined.
                        double? shadowDepth = null;
                        Color shadowColor = Colors.Black;
                        double shadowOpacity = 1;
                        List<DataPoint> all = new List<DataPoint>();
                        foreach (var dataPoint in item.DataPoints)
                        {
                            // Points without a rendered element are left out of the list, so the
                            // drill data and the bar data below cover the same points in the same
                            // order.
                            var fe = dataPoint.GetRenderedElement();
                            if (fe != null)
                            {
                                if (!shadowDepth.HasValue)
                                {
                                    var para = fe.Parent as FrameworkElement;
                                    if (para != null && para.Effect is DropShadowEffect)
                                    {
                                        // Only the depth is scaled; the colour and opacity are
                                        // combined into a single colour string below.
                                        shadowDepth = Scale((para.Effect as DropShadowEffect).ShadowDepth);
                                        shadowColor = (para.Effect as DropShadowEffect).Color;
                                        shadowOpacity = (para.Effect as DropShadowEffect).Opacity;
                                    }
                                    else
                                    {
                                        shadowDepth = 0;
                                    }
                                }
                                all.Add(dataPoint);
                            }
                        }

                        // With no rendered points shadowDepth stays null and is written as 0.
                        data.Append("ShadowDepth:" + (shadowDepth ?? 0).ToString(CultureInfo.InvariantCulture) + ",");
                        data.Append("ShadowColor:'" + XamlToHtmlHelper.GetColorString(shadowColor, shadowOpacity) + "',");

                        if (ts != null)
                        {
                            // One settings object per bar point, built in the same order as the
                            // Data array, so the client can pair the drill entry at index i with
                            // the bar at index i.
                            List<DrillThroughSettings> dts = new List<DrillThroughSettings>();
                            int i = 0;
                            foreach (var dataPoint in all)
                            {
                                // Each point gets its own id with the point index, for example
                                // "chart1_point_3", and inherits the enabled, overlay and
                                // highlight flags from the chart-level settings.
                                DrillThroughSettings td = new DrillThroughSettings
                                {
                                    Id = ts.Id + "_point_" + i,
                                    IsEnabled = ts.IsEnabled,
                                    ShowOverlay = ts.ShowOverlay,
                                    ShowHighlight = ts.ShowHighlight
                                };

                                DrillThroughDashboardSchema schema =
                                    ((DrillThroughElement)element).DrillThroughSchema;

                                // A resolved dashboard GUID takes priority; the point then carries
                                // parameter values for that dashboard, otherwise it carries an
                                // address built from the schema's target URI and this point.
                                if (!string.IsNullOrEmpty(ts.DashboardGuid))
                                {
                                    td.DashboardGuid = ts.DashboardGuid;
                                    td.DashboardParams = GetDashboardParameters(element, schema,
                                        dataPoint);
                                }
                                else
                                {
                                    td.Uri = schema.FormatUri(schema.TargetUri, prms,
                                        dataPoint);
                                }

                                dts.Add(td);

                                i++;
                            }

                            data.Append("DrillData:" + JsonHelper.Serialize(dts) + ",");
                        }

                        data.Append("Data:[");
                        // Bar geometry comes from the rendered WPF element rather than from the
                        // point's screen position, so width and height are available as well as
                        // the top-left corner.
                        foreach (var dataPoint in all)
                        {
                            // Get the rendered element
                            var fe = dataPoint.GetRenderedElement();

                            if (fe != null)
                            {
                                // Get the top and left of this element, and scale it
                                var point = Scale(fe.TransformToVisual(chart).Transform(new Point(0, 0)));
                                double barWidth = Scale(fe.ActualWidth);
                                double barHeight = Scale(fe.ActualHeight);

                                // Get the fill color or fill brush
                                var fillBrush = XamlToHtmlHelper.FindFill(fe);
                                // Width and height are passed so a brush description can be sized
                                // to the bar.
                                string fill = XamlToHtmlHelper.GetBrushDescription(fillBrush, barWidth, barHeight);

                                // We don't support all brush types right now, see if we didn't get anything back from above
                                if (fill == null)
                                {
                                    // For brush types that give no description, falls back to a
                                    // quoted colour string from the point colour and opacity.
                                    fill = "'" + XamlToHtmlHelper.GetColorString(dataPoint.ActualColor, dataPoint.Opacity) + "'";
                                }

                                // Get the stroke info for the element fill
                                var strokeBrush = XamlToHtmlHelper.FindStroke(fe);
                                string stroke = null;
                                // Only a solid stroke brush is written; any other stroke leaves
                                // stroke null.
                                if (strokeBrush is SolidColorBrush)
                                {
                                    stroke = "'" + XamlToHtmlHelper.GetColorString(
                                            (strokeBrush as SolidColorBrush).Color, fe.Opacity) + "'";
                                }
                                var label = string.Empty;
                                if (dataPoint.X is DateTime)
                                {
                                    DateTime time = (DateTime)dataPoint.X;
                                    label = time.ToString("MMM d, yyyy");
                                }
                                else if (dataPoint.X is ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)
                                {
                                    var node = (ComponentArt.Win.DataVisualization.Common.DataHierarchyNode)dataPoint.X;
                                    if (node.Label is ComponentArt.Win.DataVisualization.Common.TimeNode)
                                    {
                                        var tNode = (ComponentArt.Win.DataVisualization.Common.TimeNode)node.Label;
                                        var time = tNode.Start;
                                        label = time.ToString("MMM d, yyyy");
                                    }
                                    else
                                    {
                                        label = node.Label.ToString();
                                    }
                                }
                                else
                                {
                                    label = dataPoint.X.ToString();
                                }
                                // Each bar entry is [x, y, width, height, fill, stroke, label,
                                // formatted value, colour], with geometry rounded to at most two
                                // decimals.
                                data.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.##},{1:0.##},{2:0.##},{3:0.##},{4},{5},{6},{7},'{8}'],", point.X, point.Y, barWidth, barHeight, fill, stroke, JsonHelper.Serialize(label), JsonHelper.Serialize(GetFormattedString(dataPoint.Y)), XamlToHtmlHelper.GetColorString(dataPoint.ActualColor, 1d));

                                if (!renderPoints){
                                    // Hidden now so that the bitmap taken below leaves out the
                                    // bars the canvas will draw.
                                    hideChartElement(fe);
                                }
                            }
                        }
                        data.Append("] },");
                    }
                }

                data.Append(']');

                // Create an image of the chart
                Cache cache = CacheFactory.GetCache();
                // The key joins the chart name with the cache key of the shared inter-domain data
                // and a ".png" extension, and the same key gives the request path used for the
                // background image.
                string key = Cache.CreateKey("xychart_" + id, ".png", idd.CreateCacheKey(false));
                // The bitmap is taken after any bars were hidden above and before they are shown
                // again, so it holds only the parts the client does not draw.
                idd.ImageData.Add(new DashboardImage(key, ExportToByteArray(RenderToBitmap(context.Element))));

                // Show the points again that were hidden
                // while the image was rendered
                if(!renderPoints){
                    // Every rendered point of every series is set visible again, which restores
                    // the WPF chart for any later rendering.
                    foreach (var series in resolvedSeries)
                    {
                        foreach (var point in series.DataPoints)
                        {
                            var fe = point.GetRenderedElement();
                            if (fe != null)
                            {
                                showChartElement(fe);
                            }
                        }
                    }
                }

                // Calculate location of chart
                var location = Scale(chart.TransformToVisual(context.ParentDiv).Transform(new Point(0,0)));

                // Calculate size of chart
                int width = (int)Math.Round(Scale(chart.ActualWidth));
                int height = (int)Math.Round(Scale(chart.ActualHeight));

                // Scaled only now, after the unscaled rect was used to offset line and area
                // points.
                rect = Scale(rect);

                // Build HTML, load image, render the trellis
                StringBuilder sb = new StringBuilder();
                sb.Append("<div id=\"").Append(id).
                    Append("\" style=\"background-image:url("+cache.GetRequestPath(key)+");position:absolute;top:").
                    Append(location.Y.ToString(CultureInfo.InvariantCulture)).
                    Append("px;left:").
                    Append(location.X.ToString(CultureInfo.InvariantCulture)).
                    Append("px;width:").
                    Append(width).
                    Append("px;height:").
                    Append(height).
                    Append("px; ");
                // With a device pixel ratio above 1, background-size keeps the image at the div's
                // CSS width and height.
                if (this.idd.DevicePixelRatio > 1)
                {
                    sb.Append("background-size:").
                    Append(width).
                    Append("px ").
                    Append(height).
                    Append("px;");
                }
                sb.Append("\" >");

                // The canvas and overlay div have the same size as the outer div, so coordinates
                // in the serialized data apply to them directly.
                sb.AppendFormat("<canvas id='" + oid + "_canvas' width='{0}' height='{1}'></canvas>", width, height);
                sb.AppendFormat("<div id='" + oid + "_overlays' style='width:{0}px;height:{1}px;'></div>", width, height);

                sb.Append("<script type=\"text/javascript\">");
                // All setup runs when the dashboard element raises 'preloaded', not as the markup
                // is parsed.
                sb.Append("$(\"#dashboard\").bind('preloaded', function() {\n");
                sb.Append("window." + oid + " = new XYChart();\n");
                sb.Append("window." + oid + ".Id = '" + oid + "';\n");
                sb.Append("window." + oid + ".CanvasId = '" + oid + "_canvas';\n");
                sb.Append("window." + oid + ".OverlayDivId = '" + oid + "_overlays';\n");
                // Written in scaled pixels, the same units as the point coordinates in the Series
                // data.
                sb.Append("window." + oid + ".MainRect = [" + rect.X.ToString(CultureInfo.InvariantCulture) + "," + rect.Y.ToString(CultureInfo.InvariantCulture) + "," + rect.Width.ToString(CultureInfo.InvariantCulture) + "," + rect.Height.ToString(CultureInfo.InvariantCulture) + "];\n");
                sb.Append("window." + oid + ".PopupType = '" + popupType + "';\n");
                sb.Append("window." + oid + ".Orientation = '" + chart.Orientation.ToString().ToLower() + "';\n");


                sb.Append("window." + oid + ".Series = ");
                sb.Append(data.ToString());
                sb.Append(";\n");

                if (partial)
                {
                    // In a partial load the freshly built div replaces the existing one before
                    // drawing starts.
                    sb.AppendLine("swapDiv(\"" + oid + "\", \"" + id + "\" );");
                }

                if (!renderPoints)
                {
                    // Animate is requested only when the canvas draws the bars, matching the bars
                    // hidden from the bitmap.
                    sb.Append("window." + oid + ".Animate();\n");
                }

                sb.Append("window." + oid + ".DrawOverlays();\n");

                if (ts != null && context.ParentContext != null)
                {
                    // When this chart has per-point drill-through, the parent's drill-through
                    // object is told to turn off its highlight and disable itself.
                    sb.Append("window." + context.ParentContext.DivId + "_DrillThrough.setSetting('showHighlight', false).setSetting('isEnabled', false);\n");
                }

                sb.Append("});");

                sb.Append("</script>");

                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Builds a map from "DestinationObject.DestinationName" to the value each mapping reads
        /// from the point; null values are left out, and if two mappings share a destination the
        /// later one wins.
        /// </summary>
        private static Dictionary<string, object> GetDashboardParameters(IGalleryElement element, DrillThroughDashboardSchema dtSchema, DataPoint point)
        {
            Dictionary<string, object> prms = new Dictionary<string, object>();

            // set parameters
            foreach (var mapping in dtSchema.Mappings)
            {
                // The parameter source is looked up once by matching a dashboard element's Id to
                // the mapping's object name and stored on the mapping, so later points and later
                // renders reuse it; it stays null when no element matches or the match cannot
                // supply parameters.
                if (mapping.Source.ParameterSource == null)
                {
                    mapping.Source.ParameterSource = ((IDashboardElement)element).DataProvider.Dashboard.AllElements.
                        Where(o => o.Id == mapping.Source.ObjectName).FirstOrDefault() as IProvideDashboardParameters;
                }

                object val = mapping.Source.GetValue(point);

                if (val != null)
                {
                    string name = String.Format("{0}.{1}", mapping.DestinationObjectName, mapping.DestinationName);
                    prms[name] = val;
                }
            }

            return prms;
        }

        /// <summary>
        /// Returns null when the element has no drill-through schema, and also when a target
        /// dashboard name is set but resolves to no GUID; a dashboard name takes priority over a
        /// target URI.
        /// </summary>
        private DrillThroughSettings GetDrillThroughSettings(IGalleryElement element, string id)
        {
            if (element is DrillThroughElement)
            {
                DrillThroughElement dte = (DrillThroughElement)element;

                DrillThroughDashboardSchema dtSchema =
                   dte.DrillThroughSchema;

                if (dtSchema != null)
                {
                    var ts = default(DrillThroughSettings);

                    if (!string.IsNullOrEmpty(dtSchema.TargetDashboardName))
                    {
                        // The user id is resolved from the request token, so the dashboard path is
                        // looked up for that user.
                        var container = Container;
                        // Services are resolved inside a lifetime scope that is disposed once the
                        // GUID lookup ends.
                        using (var scope = container.BeginLifetimeScope())
                        {
                            var authtokenservice = scope.Resolve<IAuthenticationTokenService>();
                            string uid = authtokenservice.ResolveUserId(idd.Token);
                            var dashSvc = scope.Resolve<IDashboardService>();
                            string dguid = dashSvc.ResolveGuidFromPath(uid, dtSchema.TargetDashboardHub, dtSchema.TargetDashboardGroup, dtSchema.TargetDashboardName);
                            if (!string.IsNullOrEmpty(dguid))
                            {
                                ts = new DrillThroughSettings
                                {
                                    DashboardGuid = dguid,
                                    Id = id,
                                    IsEnabled = true,
                                    ShowOverlay = false,
                                    ShowHighlight = true
                                };
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(dtSchema.TargetUri))
                    {
                        // A URI target gets settings without a GUID, which makes RenderParts build
                        // a web address for each point.
                        ts = new DrillThroughSettings
                        {
                            Id = id,
                            IsEnabled = true,
                            ShowOverlay = false,
                            ShowHighlight = true
                        };
                    }

                    return ts;
                }
            }

            return null;
        }

        /// <summary>
        /// Int, double, float and decimal values are formatted with the chart's number format and
        /// language; any other non-null value uses ToString, and null becomes an empty string.
        /// </summary>
        private string GetFormattedString(object o)
        {
            if (o is int || o is double || o is float || o is decimal)
            {
                return ComponentArt.Win.DataVisualization.Utils.NumberFormatting.FormatNumber(o, numberFormat, language);
            }
            else if (o != null)
            {
                return o.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Hidden keeps the element's layout space, so the positions of the other bars do not move
        /// while the bitmap is taken.
        /// </summary>
        private void hideChartElement(FrameworkElement el)
        {
            el.Visibility = System.Windows.Visibility.Hidden;
        }

        private void showChartElement(FrameworkElement el)
        {
            el.Visibility = System.Windows.Visibility.Visible;
        }
        #endregion
    }
}
