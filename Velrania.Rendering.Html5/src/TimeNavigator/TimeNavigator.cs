/*
 * Renders a time navigator as three nested, absolutely positioned divs (the outer bounds, a
 * clipped viewport, and a range div inside it) plus a script that builds the client navigator from
 * a settings object. The control is laid out first, then queried through its renderer interface
 * for item and group metrics, region rectangles and a background description, all scaled to output
 * units. Item and group widths are snapped to whole pixels so that adjacent cells tile without
 * gaps or drift. TimeNavigatorSettings and TimeRangeMetric define the JSON shape handed to the
 * browser script.
 */
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Rendering.Common;
using Velrania.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using TN = ComponentArt.Win.DataVisualization.TimeNavigator;

namespace Velrania.Rendering.Html5.TimeNavigator
{
    public class TimeNavigator : RenderableControl
    {
        public override string RenderParts(RenderContext context)
        {
            TN.TimeNavigator nav = context.Element as TN.TimeNavigator;
            if (nav == null) { return "<div>"; }

            string id = context.DivId;
            // Theme class example: an effective theme of "Metro" with the Accent variant gives
            // "metro-accent"; an empty theme with any other variant gives "metro".
            string themeClass = (!String.IsNullOrEmpty(nav.EffectiveTheme) ? nav.EffectiveTheme.ToLower() : "metro") +
                (nav.EffectiveThemeVariant == ThemeVariant.Accent ? "-accent" : "");

            // get rendered positions
            var rendered = (TN.ITimeNavigatorRenderer)nav;

            // Layout is forced first, so the metrics and rectangles read below reflect the
            // control's current size and times.
            rendered.UpdateLayout();

            var itemMetrics = rendered.GetItemMetrics();
            var groupMetrics = rendered.GetGroupMetrics();

            // compute bounds
            Point absLoc = nav
                .TransformToVisual(context.ParentDiv)
                .Transform(
                    new Point(0, 0));

            Size sz = new Size()
            {
                Width = nav.ActualWidth,
                Height = nav.ActualHeight
            };

            // Scaling location and size together gives the outer div's left, top, width and height
            // in output units.
            Rect bounds = Scale(new Rect(absLoc, sz));

            // These rectangles are not shifted by absLoc. CreateHtml places the viewport and range
            // divs inside the absolutely positioned outer div, so CSS resolves their positions
            // relative to it.
            var viewPortRect = Scale(rendered.GetViewportRect());
            var rangeRect = Scale(rendered.GetRangeRect());

            var scrollBarRect = Scale(rendered.GetScrollBarRect());

            var itemsRect = Scale(rendered.GetItemsRect());
            var groupsRect = Scale(rendered.GetGroupsRect());

            // metrics
            var tnItems = GetTimeRangeMetrics(itemMetrics);
            // Groups are snapped independently of items, each starting from a left edge of 0.
            var tnGroups = GetTimeRangeMetrics(groupMetrics);

            // nav image 
            var navBackgroundData = rendered.GetBackgroundObject();

            // Without a gallery element, the filter id is an empty string.
            var filterId = context.GalleryElement == null ? string.Empty : context.GalleryElement.Id;

            var settings = new TimeNavigatorSettings()
            {
                Id = id,
                FilterId = filterId,
                ThemeVariant = nav.EffectiveThemeVariant.ToString(),
                BackgroundObject = navBackgroundData,

                Bounds = bounds.ToJsonRect(),
                ViewportBounds = viewPortRect.ToJsonRect(),
                RangeBounds = rangeRect.ToJsonRect(),
                ItemsBounds = itemsRect.ToJsonRect(),
                GroupsBounds = groupsRect.ToJsonRect(),

                ScrollBarBounds = scrollBarRect.ToJsonRect(),
                ThemeCssClass = themeClass,
                StartTime = nav.StartTime,
                EndTime = nav.EndTime,
                SelectedStartTime = nav.SelectedStartTime,
                SelectedEndTime = nav.SelectedEndTime,
                ViewportStartTime = nav.ViewportStartTime,
                ViewportEndTime = nav.ViewportEndTime,
                Items = tnItems,
                Groups = tnGroups,
                SelectionMode = nav.SelectionMode.ToString(),
                ZoomOnMouseEvent = nav.ZoomOnMouseEvent.ToString(),
            };

            // The settings object carries every value the client needs; CreateHtml uses only its
            // id and the three bounds for the markup.
            return CreateHtml(id, settings);
        }

        /// <summary>
        /// Converts renderer metrics into widths in whole pixels. Each cell's width is the
        /// difference between its rounded right edge and its rounded left edge, computed from an
        /// unrounded running sum. For example, three cells of scaled width 10.4 have edges 0, 10.4,
        /// 20.8 and 31.2, which round to 0, 10, 21 and 31, giving widths 10, 11 and 10. Their sum,
        /// 31, matches the rounded total, so the cells tile exactly. An empty input gives an empty
        /// list.
        /// </summary>
        private List<TimeRangeMetric> GetTimeRangeMetrics(IEnumerable<TN.TimeRangeMetric> tnMetrics)
        {
            // chart time range metrics
            var tnItems = new List<TimeRangeMetric>();
            double leftBounds = 0.0;

            foreach (TN.TimeRangeMetric tnMetric in tnMetrics)
            {
                double w = Scale(tnMetric.Width, false);

                // compute pixel-snapped edges
                double leftBoundsPxSnapped = leftBounds + w;
                // Both edges are rounded before subtracting, so the result is an integer count of
                // pixels even when w has a fraction.
                int width = (int)(Math.Round(leftBoundsPxSnapped) - Math.Round(leftBounds));

                tnItems.Add(new TimeRangeMetric()
                {
                    Start = tnMetric.StartTime,
                    End = tnMetric.EndTime,
                    Width = width
                });

                // The unrounded edge is carried forward, so rounding error never accumulates
                // across cells.
                leftBounds = leftBoundsPxSnapped;
            }
            return tnItems;
        }

        /// <summary>
        /// Builds the outer container div, then the viewport div with the range div as its only
        /// child, then a script that constructs the client navigator with the serialized settings
        /// once the dashboard raises its preloaded event.
        /// </summary>
        private static string CreateHtml(string id, TimeNavigatorSettings settings)
        {
            // html
            StringBuilder sb = new StringBuilder();

            // container 
            sb.Append("<div id=\""); sb.Append(id); 
                sb.Append("\" ");

                sb.Append("style=\"position:absolute;");
                sb.Append("top:"); sb.Append(settings.Bounds.Y); sb.Append("px;");
                sb.Append("left:"); sb.Append(settings.Bounds.X); sb.Append("px;");
                sb.Append("width:"); sb.Append(settings.Bounds.Width); sb.Append("px;");
                sb.Append("height:"); sb.Append(settings.Bounds.Height); sb.Append("px;");
                // background-size equals the box size, so any background image set on this div is
                // stretched to exactly the control's bounds.
                sb.Append("background-size:"); sb.Append(settings.Bounds.Width); sb.Append("px ");
                    sb.Append(settings.Bounds.Height); sb.Append("px;\"");

            sb.Append(">");

            // viewport div
            sb.Append("<div id=\"viewport_"); sb.Append(id); sb.Append("\" style=\"");
                // overflow:hidden clips the range div to the viewport rectangle.
                sb.Append("overflow:hidden;position:absolute;");
                sb.Append("top:"); sb.Append(settings.ViewportBounds.Y); sb.Append("px;");
                sb.Append("left:"); sb.Append(settings.ViewportBounds.X); sb.Append("px;");
                sb.Append("width:"); sb.Append(settings.ViewportBounds.Width); sb.Append("px;");
                sb.Append("height:"); sb.Append(settings.ViewportBounds.Height); sb.Append("px;");
                sb.Append("background-size:"); sb.Append(settings.ViewportBounds.Width); sb.Append("px ");
                sb.Append(settings.ViewportBounds.Height); sb.Append("px;\"");

            sb.Append(">");
            
            // range div
            sb.Append("<div id=\"range_"); sb.Append(id); sb.Append("\" style=\"");
                sb.Append("position:absolute;");
                sb.Append("top:"); sb.Append(settings.RangeBounds.Y); sb.Append("px;");
                sb.Append("left:"); sb.Append(settings.RangeBounds.X); sb.Append("px;");
                sb.Append("width:"); sb.Append(settings.RangeBounds.Width); sb.Append("px;");
                sb.Append("height:"); sb.Append(settings.RangeBounds.Height); sb.Append("px;");
                sb.Append("background-size:"); sb.Append(settings.RangeBounds.Width); sb.Append("px ");
                    sb.Append(settings.RangeBounds.Height); sb.Append("px;\"");
            sb.Append("></div>"); 
            sb.Append("</div>"); // viewport_id

            // scripts
            sb.Append("<script type=\"text/javascript\">\n");
            sb.Append("$('#dashboard').bind('preloaded', function() {\n");  

            sb.Append("  window.");
                sb.Append(id);
                sb.Append(" = new ComponentArt.Javascript.DataVisualization.TimeNavigator(");

            // The settings are written directly as the constructor's argument, so the client
            // receives an object literal, not a string.
            sb.Append(JsonHelper.Serialize(settings));
            sb.Append(");\n");

            sb.Append("});\n");
            sb.Append("</script>\n");

            return sb.ToString(); 
        }

    }

    /// <summary>
    /// The JSON settings read by the client navigator. Property names come from the JsonProperty
    /// attributes, so renaming a C# property does not change the wire name.
    /// </summary>
    [JsonObject]
    public class TimeNavigatorSettings
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("filterId")]
        public string FilterId { get; set; }

        [JsonProperty("themeVariant")]
        public string ThemeVariant { get; set; }

        /// <summary>
        /// Passed through exactly as the renderer's GetBackgroundObject returned it.
        /// </summary>
        [JsonProperty("backgroundObject")]
        public Dictionary<string, object> BackgroundObject { get; set; }

        /// <summary>
        /// The outer rectangle, which includes the parent-div offset. The other bounds are relative
        /// to the navigator itself.
        /// </summary>
        [JsonProperty("bounds")]
        public JsonRect Bounds { get; set; }

        [JsonProperty("viewportBounds")]
        public JsonRect ViewportBounds { get; set; }


        [JsonProperty("rangeBounds")]
        public JsonRect RangeBounds { get; set; }

        [JsonProperty("itemsBounds")]
        public JsonRect ItemsBounds { get; set; }

        [JsonProperty("groupsBounds")]
        public JsonRect GroupsBounds { get; set; }

        [JsonProperty("scrollBarBounds")]
        public JsonRect ScrollBarBounds { get; set; }

        [JsonProperty("themeCssClass")]
        public string ThemeCssClass { get; set; }

        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        [JsonProperty("endTime")]
        public DateTime EndTime { get; set; }

        [JsonProperty("selectedStartTime")]
        public DateTime SelectedStartTime { get; set; }

        [JsonProperty("selectedEndTime")]
        public DateTime SelectedEndTime { get; set; }

        [JsonProperty("viewportStartTime")]
        public DateTime ViewportStartTime { get; set; }

        [JsonProperty("viewportEndTime")]
        public DateTime ViewportEndTime { get; set; }

        /// <summary>
        /// Pixel-snapped item cells, in the renderer's order.
        /// </summary>
        [JsonProperty("items")]
        public IEnumerable<TimeRangeMetric> Items { get; set; }

        [JsonProperty("groups")]
        public IEnumerable<TimeRangeMetric> Groups { get; set; }

        [JsonProperty("selectionMode")]
        public string SelectionMode { get; set; }

        [JsonProperty("zoomOnMouseEvent")]
        public string ZoomOnMouseEvent { get; set; }
    }

    /// <summary>
    /// One time cell: its start and end times plus its snapped width in whole output pixels.
    /// </summary>
    [JsonObject]
    public class TimeRangeMetric
    {
        [JsonProperty("start")]
        public DateTime Start { get; set; }

        [JsonProperty("end")]
        public DateTime End { get; set; }

        /// <summary>
        /// The widths in a list sum to the rounded right edge of the last cell.
        /// </summary>
        [JsonProperty("width")]
        public int Width { get; set; }
    }
}
