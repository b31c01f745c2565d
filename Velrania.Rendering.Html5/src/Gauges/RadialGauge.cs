/*
 * Renders a radial gauge as a cached PNG background plus a browser script that draws its needles.
 * Visible needle pointers are collapsed first, so the background image holds only the dial. Each
 * needle is then made visible again, measured, and described in JSON with its centre, radius,
 * value, colour and an optional separately cached hub image. The HTML is an absolutely positioned
 * div with the dial image as its background. A script follows it that builds the client gauge from
 * that JSON once the dashboard raises its preloaded event, and stores it as a window property
 * named after the div id.
 */
using ComponentArt.Html5.DataVisualization;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Gauges;
using Velrania.Rendering.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Velrania.Rendering.Html5.Gauges
{
    public class RadialGauge : RenderableControl
    {
        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string RenderParts(RenderContext context)
        {
            var id = context.DivId;
            var unscaled = context.Element;
            var parentDiv = context.ParentDiv;

            var gauge = unscaled as ComponentArt.Win.DataVisualization.Gauges.RadialGauge;

            // A control that is not a radial gauge, or has zero width or height, produces an empty
            // string, so nothing is emitted for it.
            if (gauge != null && gauge.ActualHeight > 0 && gauge.ActualWidth > 0)
            {
                var needlePointers = new List<RadialPointer>();

                var scale = gauge.Scale;
                if (scale != null)
                {
                    foreach (var pointer in gauge.Pointers)
                    {
                        // Only visible needle pointers are collected. Other pointer kinds and
                        // hidden needles keep their current state in the background image and are
                        // absent from the JSON.
                        var np = pointer as RadialNeedlePointer;
                        if (np != null && np.Visibility == Visibility.Visible)
                        {
                            // Collapsing the needles before the bitmap render below keeps them out
                            // of the background image; the pointer loop further down sets them
                            // visible again.
                            np.Visibility = Visibility.Collapsed;
                            needlePointers.Add(np);
                        }
                    }
                }

                var cache = CacheFactory.GetCache();

                // render the background image
                var imgCacheKey = Cache.CreateKey("radialgauge_" + id, ".png", ApplicationSettings.CurrentSettings.CreateCacheKey(false));
                // The key is built from the div id, so each gauge gets its own image entry in the
                // dashboard's image data.
                ApplicationSettings.CurrentSettings.ImageData.Add(
                    new DashboardImage(imgCacheKey, this.ExportToByteArray(this.RenderToBitmap(unscaled))));

                // The position is taken relative to the parent div and passed through Scale, so it
                // is in the same units as the scaled width and height.
                Point bgLoc = this.Scale(gauge.TransformToVisual(parentDiv).Transform(new Point(0, 0)));
                // Rounded to whole pixels; for example, a scaled width of 150.6 becomes 151.
                int bgWidth = (int)Math.Round(this.Scale(gauge.ActualWidth));
                int bgHeight = (int)Math.Round(this.Scale(gauge.ActualHeight));

                var json = new JObject()
                {
                    { "id", id },
                    { "backgroundUri", cache.GetRequestPath(imgCacheKey) },
                    { "positionX", bgLoc.X },
                    { "positionY", bgLoc.Y },
                    { "width", bgWidth },
                    { "height", bgHeight },
                    { "minimum", scale?.Minimum },
                    { "maximum", scale?.Maximum },
                    { "startAngle", scale?.StartAngle },
                    { "rotationAngle", scale?.RotationAngle },
                    { "clockwise", scale != null && scale.SweepDirection == System.Windows.Media.SweepDirection.Clockwise },
                };

                var jsonPointers = new JArray();
                int p = 0;
                foreach (RadialNeedlePointer pointer in needlePointers)
                {
                    // Visibility is restored here because the loop above collapsed every needle in
                    // this list, and the live gauge would otherwise stay without needles.
                    pointer.Visibility = Visibility.Visible;

                    // The centre point is taken in gauge coordinates, not parent-div coordinates,
                    // so needle positions are relative to the gauge's own div.
                    Point loc = pointer.TransformToVisual(gauge).Transform(scale.GetActualCenterPoint(pointer));

                    string hubCacheKey = null;
                    int hubWidth = 0;
                    int hubHeight = 0;
                    var hub = pointer.Hub;
                    if (hub != null)
                    {
                        // p advances only when a pointer has a hub, so hub keys stay distinct
                        // within one gauge: the first hub gets suffix 0, the next 1.
                        hubCacheKey = Cache.CreateKey("radialgauge_hub" + id + (p++) + "_", ".png",
                            ApplicationSettings.CurrentSettings.CreateCacheKey(false));
                        try
                        {
                            ApplicationSettings.CurrentSettings.ImageData.Add(
                                new DashboardImage(hubCacheKey, this.ExportToByteArray(this.RenderToBitmap(hub))));

                            hubWidth = (int)Math.Round(this.Scale(hub.ActualWidth));
                            hubHeight = (int)Math.Round(this.Scale(hub.ActualHeight));
                        }
                        catch
                        {
                            // If rendering the hub throws, the key is cleared, so the JSON sends a
                            // null hubUri.
                            hubCacheKey = null;
                        }
                    }

                    var pjson = new JObject()
                    {
                        { "centerX", this.Scale(loc.X) },
                        { "centerY", this.Scale(loc.Y) },
                        { "radius", this.Scale(scale.GetActualRadius(pointer) + pointer.ActualOffset) },
                        { "value", pointer.Value },
                        { "fill", XamlToHtmlHelper.GetColorString(pointer.PointerBrush) },
                        { "hubUri", hubCacheKey != null ? cache.GetRequestPath(hubCacheKey) : null },
                        { "hubWidth", hubWidth },
                        { "hubHeight", hubHeight }
                    };

                    jsonPointers.Add(pjson);
                }
                json.Add("pointers", jsonPointers);

                var sb = new System.Text.StringBuilder();
                sb.Append("<div id='"); sb.Append(id);
                    sb.Append("' style=\"background-image:url(");
                        sb.Append(cache.GetRequestPath(imgCacheKey));
                        sb.Append(");");
                    sb.Append("position:absolute;top:"); sb.Append(bgLoc.Y);
                    sb.Append("px;left:"); sb.Append(bgLoc.X);
                    sb.Append("px;width:"); sb.Append(bgWidth);
                    sb.Append("px;height:"); sb.Append(bgHeight);
                    sb.Append("px; ");

                // when we render with high dpi, keep the original size
                if (ApplicationSettings.CurrentSettings.DevicePixelRatio > 1)
                {
                    sb.Append("background-size:"); sb.Append(bgWidth);
                    sb.Append("px "); 
                        sb.Append(bgHeight);
                        sb.Append("px;");
                }

                sb.Append("\">");
                sb.Append("<script type='text/javascript'>\n");
                // The client gauge is constructed only when the dashboard's preloaded event fires,
                // and is then reachable as window.<id>.
                sb.Append("$('#dashboard').bind('preloaded',function(){");
                sb.Append("window."); sb.Append(id); sb.Append("=new ComponentArt.DashboardServer.Gauges.RadialGauge(eval(");
                sb.Append(JsonConvert.SerializeObject(json));
                sb.Append("));");
                sb.Append("});\n");
                sb.Append("</script>");

                return sb.ToString();
            }

            return "";
        }
    }
}
