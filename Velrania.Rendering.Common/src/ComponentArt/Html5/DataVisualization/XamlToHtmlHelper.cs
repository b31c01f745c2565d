/*
 * Turns a laid-out WPF visual tree into HTML5: each Canvas found becomes a canvas element plus an
 * inline script that replays its shapes, borders and text as 2D context calls. GetHtml walks the
 * tree until it reaches a Canvas. GetCanvasScript then walks that canvas's descendants, skips
 * hidden ones, and hands each known element type to a script builder that positions it relative to
 * the root canvas. Brushes become rgba strings through GetBrushStyle and GetColorString, numbers
 * are formatted through GetDoubleString, and a static counter supplies unique names for canvases
 * and gradient variables. Separate search helpers find the first ComponentArt control, fill or
 * stroke in a tree.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using ComponentArt.Win.DataVisualization.Utils;

namespace ComponentArt.Html5.DataVisualization
{
    /// <summary>
    /// This helper class provides ability to convert WPF XAML tree to HTML5 (canvas + JS) tree.
    /// </summary>
    public class XamlToHtmlHelper
    {
        /// <summary>
        /// Static and never reset, so ids keep increasing across all calls in the process
        /// (element1, element2 and so on). Canvas ids and gradient variable names share this one
        /// sequence.
        /// </summary>
        static int uniqueIdCounter = 0;
        static string GetUniqueId()
        {
            return "element" + (++uniqueIdCounter);
        }

        /// <summary>
        /// Find first item in xaml tree that is a ComponentArt control
        /// </summary>
        /// <param name="xamlRoot"></param>
        /// <returns></returns>
        public static Control FindControl(DependencyObject xamlRoot)
        {
            // Searches depth-first in pre-order: a matching node wins over its children, and the
            // first match in child order is returned. Matching is by a full type name prefix, so
            // any Control from a ComponentArt namespace qualifies. Returns null when the tree has
            // no match.
            if (xamlRoot is Control)
            {
                if (xamlRoot.GetType().FullName.StartsWith("ComponentArt."))
                {
                    return xamlRoot as Control;
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(xamlRoot);
            for (int i = 0; i < count; i++)
            {
                Control control = FindControl(VisualTreeHelper.GetChild(xamlRoot, i));
                if (control != null)
                {
                    return control;
                }
            }
            return null;
        }

        public static Brush FindFill(DependencyObject xamlRoot)
        {
            // Uses the same depth-first search as FindControl and returns the first Shape with a
            // non-null Fill; when a Shape's Fill is null, the search continues below it.
            if (xamlRoot is Shape)
            {
                if ((xamlRoot as Shape).Fill != null)
                {
                    return (xamlRoot as Shape).Fill;
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(xamlRoot);
            for (int i = 0; i < count; i++)
            {
                Brush brush = FindFill(VisualTreeHelper.GetChild(xamlRoot, i));
                if (brush != null)
                {
                    return brush;
                }
            }
            return null;
        }

        public static Brush FindStroke(DependencyObject xamlRoot)
        {
            // Mirrors FindFill, but for Stroke.
            if (xamlRoot is Shape)
            {
                if ((xamlRoot as Shape).Stroke != null)
                {
                    return (xamlRoot as Shape).Stroke;
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(xamlRoot);
            for (int i = 0; i < count; i++)
            {
                Brush brush = FindStroke(VisualTreeHelper.GetChild(xamlRoot, i));
                if (brush != null)
                {
                    return brush;
                }
            }
            return null;
        }

        /// <summary>
        /// This function takes a XAML tree and turns into a HTML5 tree.
        /// </summary>
        /// <param name="xamlElement"></param>
        /// <returns></returns>
        public static string GetHtml(DependencyObject xamlElement)
        {
            StringBuilder ret = new StringBuilder();

            // Matching is on the exact type name, so a subclass of Canvas is not turned into a
            // canvas element but is searched through like any other node. Once a Canvas matches,
            // its descendants, including nested canvases, are drawn into that same canvas script
            // and are not emitted again.
            switch (xamlElement.GetType().FullName)
            {
                case "System.Windows.Controls.Canvas":
                    ret.Append(GetCanvasHtml(xamlElement as Canvas));
                    break;
                default:
                    int count = VisualTreeHelper.GetChildrenCount(xamlElement);
                    for (int i = 0; i < count; i++)
                    {
                        ret.Append(GetHtml(VisualTreeHelper.GetChild(xamlElement, i)));
                    }
                    break;
            }
            return ret.ToString();
        }

        private static string GetCanvasHtml(Canvas c)
        {
            if (c == null) return "";

            StringBuilder ret = new StringBuilder();
            string elementId = GetUniqueId();
            // Size comes from ActualWidth and ActualHeight, so the tree must already be laid out,
            // or the canvas is 0 by 0.
            ret.AppendLine("<canvas id='" + elementId + "' width='" + c.ActualWidth + "' height='" + c.ActualHeight + "'></canvas>");

            ret.AppendLine("<script type='text/javascript'>");
            ret.AppendLine("var elem = document.getElementById('" + elementId + "');");
            // The drawing code runs only if the element exists and supports getContext. Every
            // block declares the same elem and context names, so each script draws with the canvas
            // it has just looked up.
            ret.AppendLine("if(elem && elem.getContext) {");
            ret.AppendLine("  var context = elem.getContext('2d');");
            ret.AppendLine("  if (context) {");
            ret.AppendLine(GetCanvasScript(c, c));
            ret.AppendLine("  }\n}");
            ret.AppendLine("</script>");
            return ret.ToString();
        }

        private static string GetCanvasScript(DependencyObject parent, Canvas rootCanvas)
        {
            if (parent == null) return "";

	        StringBuilder ret = new StringBuilder();

	        int count = VisualTreeHelper.GetChildrenCount(parent);

	        for (int i = 0; i < count; i ++)
	        {
		        // by default we treat the grand child as UIElement. if it is not UIElement, we won't see any graphic output anyway.
		        UIElement child = VisualTreeHelper.GetChild(parent, i) as UIElement;
		        // Collapsed, hidden or fully transparent children are skipped together with
		        // everything under them, because recursion only enters children that pass this
		        // test.
		        if (child != null && child.Visibility == Visibility.Visible && child.Opacity > 0)
		        {
			        // Offsets are taken against the root canvas, not the immediate parent, so
			        // nested panels need no translation of their own; each builder adds this
			        // offset to the element's local coordinates.
			        Point offset = ComponentArt.Win.DataVisualization.Utils.Visual.PositionRelativeTo(child, rootCanvas);

			        switch (child.GetType().FullName)
			        {
				        case "System.Windows.Shapes.Path":
					        ret.Append(GetPathScript(child as Path, offset));
					        break;

				        case "System.Windows.Shapes.Rectangle":
					        ret.Append(GetRectangleScript(child as Rectangle, offset));
					        break;

				        case "System.Windows.Controls.Border":
					        // Border receives the root canvas instead of an offset, because it
					        // works out its own position and then walks its child.
					        ret.Append(GetBorderScript(child as Border, rootCanvas));
					        break;

				        case "System.Windows.Shapes.Line":
					        ret.Append(GetLineScript(child as Line, offset));
					        break;

				        case "System.Windows.Shapes.Polygon":
					        ret.Append(GetPolygonScript(child as Polygon, offset));
					        break;

				        case "System.Windows.Controls.TextBlock":
					        ret.Append(GetTextScript(child as TextBlock, offset));
					        break;

				        default:
					        // Any other type, including panels and nested canvases, draws nothing
					        // itself; its children are walked with the same root canvas.
					        ret.Append(GetCanvasScript(child, rootCanvas));
					        break;
			        }
		        }
	        }
	        return ret.ToString();
        }

        /// <summary>
        /// Convert Brush object to HTML/JS string format
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static string GetBrushStyle(Brush b)
        {
            return GetBrushStyle(b, 1.0);
        }

        /// <summary>
        /// Convert Brush object to HTML/JS string format
        /// </summary>
        /// <param name="b"></param>
        /// <param name="opacity"></param>
        /// <returns></returns>
        public static string GetBrushStyle(Brush b, double opacity)
        {
            // Only solid brushes produce a color; gradients, other brush types and null all become
            // rgba(0,0,0,0). The brush's own Opacity is not used here; opacity comes from the
            // caller, usually the element's Opacity.
            if (b is SolidColorBrush)
            {
                return GetColorString(((SolidColorBrush)b).Color, opacity);
            }
            else
            {
                return "rgba(0,0,0,0)";
            }
        }

        public static string GetColorString(Color c, double opacity)
        {
            // Alpha is the color's own alpha scaled by opacity and printed with at most two
            // decimals: A=255 with opacity 0.5 gives 0.5, and A=128 with opacity 1 gives 0.5.
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.##})", c.R, c.G, c.B, (c.A * opacity / 255.0));
        }

        public static string GetColorString(Brush brush)
        {
            // Returns null for a null brush, for Colors.Transparent, for a gradient whose stops
            // are all Colors.Transparent, and for any brush that is neither solid nor a linear
            // gradient.
            string ret = null;

            if (brush != null)
            {
                if (brush is SolidColorBrush)
                {
                    Color color = ((SolidColorBrush)brush).Color;
                    if (color != Colors.Transparent)
                    {
                        ret = GetColorString(color, brush.Opacity);
                    }
                }
                else if (brush is LinearGradientBrush)
                {
                    bool colorTransparent = true;
                    LinearGradientBrush brush2 = (LinearGradientBrush)brush;

                    int alphaTotal = 0;
                    int redTotal = 0;
                    int greenTotal = 0;
                    int blueTotal = 0;
                    int count = brush2.GradientStops.Count;
                    foreach (GradientStop stop in brush2.GradientStops)
                    {
                        Color c = stop.Color;
                        if (c != Colors.Transparent) colorTransparent = false;
                        alphaTotal += c.A;
                        redTotal += c.R;
                        greenTotal += c.G;
                        blueTotal += c.B;
                    }
                    if (!colorTransparent)
                    {
                        // The gradient is reduced to one color by averaging each channel over its
                        // stops with integer division, so opaque red and opaque blue give A=255,
                        // R=127, G=0, B=127. With no stops the flag stays true, so this division
                        // by count never runs.
                        Color c = Color.FromArgb((byte)(alphaTotal / count), (byte)(redTotal / count), (byte)(greenTotal / count), (byte)(blueTotal / count));
                        ret = GetColorString(c, brush.Opacity);
                    }
                }
            }

            return ret;
        }

        private static string GetDoubleString(double d)
        {
            // Gives at most two decimals and no trailing zeros: 3.14159 becomes 3.14, and 2.0
            // becomes 2.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##}", d);
        }

        private static string GetPointString(Point p, Point offset)
        {
            // Adds the offset before formatting, so the point (10,5) with offset (100,20) becomes
            // 110,25.
            return string.Format("{0},{1}", GetDoubleString(p.X + offset.X), GetDoubleString(p.Y + offset.Y));
        }

        private static string GetPointString(Point p)
        {
            return GetPointString(p, new Point(0, 0));
        }

        private static string GetLineScript(Line l, Point offset)
        {
            // Draws one segment from (X1,Y1) to (X2,Y2) shifted by the offset. The stroke is
            // emitted only when a stroke brush exists and the thickness is positive, and colors
            // use the line's own Opacity.
            if (l == null) return "";

            StringBuilder ret = new StringBuilder();

            ret.Append("context.beginPath();\n");
            ret.Append("context.moveTo(" + GetPointString(new Point(l.X1, l.Y1), offset) + ");\n");
            ret.Append("context.lineTo(" + GetPointString(new Point(l.X2, l.Y2), offset) + ");\n");
            if (l.Fill != null)
            {
                ret.Append("context.fillStyle='" + GetBrushStyle(l.Fill, l.Opacity) + "';\n");
                ret.Append("context.fill();\n");
            }
            if (l.Stroke != null && l.StrokeThickness > 0)
            {
                ret.Append("context.lineWidth=" + GetDoubleString(l.StrokeThickness) + ";\n");
                ret.Append("context.strokeStyle='" + GetBrushStyle(l.Stroke, l.Opacity) + "';\n");
                ret.Append("context.stroke();\n");
            }
            ret.Append("context.closePath();\n");

            return ret.ToString();
        }

        private static string GetPathScript(Path path, Point offset)
        {
            if (path == null || path.Data == null) return "";

            StringBuilder ret = new StringBuilder();

            // Fill, stroke and line width are set up front for every geometry type; a null brush
            // becomes transparent through GetBrushStyle.
            ret.Append("context.fillStyle='" + GetBrushStyle(path.Fill, path.Opacity) + "';\n");
            ret.Append("context.strokeStyle='" + GetBrushStyle(path.Stroke, path.Opacity) + "';\n");
            ret.Append("context.lineWidth=" + GetDoubleString(path.StrokeThickness) + ";\n");

            if (path.Data is PathGeometry)
            {
                ret.Append("context.beginPath();\n");
                // All figures go into one canvas path, each starting with a moveTo. Only
                // LineSegment segments produce lineTo calls, so other segment types are left out
                // of the drawn outline.
                foreach (PathFigure figure in (path.Data as PathGeometry).Figures)
                {
                    ret.Append("context.moveTo(" + GetPointString(figure.StartPoint, offset) + ");\n");
                    foreach (PathSegment segment in figure.Segments)
                    {
                        if (segment is LineSegment)
                        {
                            ret.Append("context.lineTo(" + GetPointString((segment as LineSegment).Point, offset) + ");\n");
                        }
                    }
                }
                if (path.Fill != null)
                {
                    ret.Append("context.fill();\n");
                }
                if (path.Stroke != null && path.StrokeThickness > 0)
                {
                    ret.Append("context.stroke();\n");
                }
                ret.Append("context.closePath();\n");
            }
            else if (path.Data is LineGeometry)
            {
                ret.Append("context.beginPath();\n");
                ret.Append("context.moveTo(" + GetPointString((path.Data as LineGeometry).StartPoint, offset) + ");\n");
                ret.Append("context.lineTo(" + GetPointString((path.Data as LineGeometry).EndPoint, offset) + ");\n");
                if (path.Fill != null)
                {
                    ret.Append("context.fill();\n");
                }
                if (path.Stroke != null && path.StrokeThickness > 0)
                {
                    ret.Append("context.stroke();\n");
                }
                ret.Append("context.closePath();\n");
            }
            else if (path.Data is RectangleGeometry)
            {
                // Rectangle geometry uses fillRect and strokeRect directly: the offset is added to
                // Left and Top only, and Width and Height are passed unchanged. Geometry types not
                // handled above emit only the style lines.
                if (path.Fill != null)
                {
                    ret.Append("context.fillRect(" + GetDoubleString((path.Data as RectangleGeometry).Rect.Left + offset.X) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Top + offset.Y) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Width) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Height) + ");\n");
                }
                if (path.Stroke != null && path.StrokeThickness > 0)
                {
                    ret.Append("context.strokeRect(" + GetDoubleString((path.Data as RectangleGeometry).Rect.Left + offset.X) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Top + offset.Y) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Width) + "," + GetDoubleString((path.Data as RectangleGeometry).Rect.Height) + ");\n");
                }
            }

            return ret.ToString();
        }

        private static string GetPolygonScript(Polygon polygon, Point offset)
        {
            // An empty point list yields an empty string; otherwise the first point becomes a
            // moveTo and every later point a lineTo.
            if (polygon == null || polygon.Points.Count == 0) return "";

            StringBuilder ret = new StringBuilder();
            if (polygon.Points.Count > 0)
            {
                ret.Append("context.beginPath();\n");
                ret.Append("context.moveTo(" + GetPointString(polygon.Points[0], offset) + ");\n");
                for (int i = 1; i < polygon.Points.Count; i++)
                {
                    ret.Append("context.lineTo(" + GetPointString(polygon.Points[i], offset) + ");\n");
                }
                if (polygon.Fill != null)
                {
                    ret.Append("context.fillStyle='" + GetBrushStyle(polygon.Fill, polygon.Opacity) + "';\n");
                    ret.Append("context.fill();\n");
                }
                if (polygon.Stroke != null && polygon.StrokeThickness > 0)
                {
                    ret.Append("context.strokeStyle='" + GetBrushStyle(polygon.Stroke, polygon.Opacity) + "';\n");
                    ret.Append("context.lineWidth=" + GetDoubleString(polygon.StrokeThickness) + ";\n");
                    ret.Append("context.stroke();\n");
                }
                ret.Append("context.closePath();\n");
            }

            return ret.ToString();
        }

        private static string GetBorderScript(Border b, Canvas c)
        {
            if (b == null) return "";

            StringBuilder sb = new StringBuilder();

            // The position is computed from the border itself against the root canvas. Sizes are
            // appended with plain double formatting instead of GetDoubleString, so they keep full
            // precision.
            Point p = ComponentArt.Win.DataVisualization.Utils.Visual.PositionRelativeTo(b, c);

            if (b.Background != null)
            {
                sb.Append("context.fillStyle='" + GetBrushStyle(b.Background, b.Opacity) + "';\n");
                sb.Append("context.fillRect(" + GetPointString(p) + "," + b.ActualWidth + "," + b.ActualHeight + ");\n");
            }
            if (b.BorderBrush != null)
            {
                Thickness th = b.BorderThickness;
                // Only the top thickness is read: it sets lineWidth and decides whether any
                // outline is drawn, so a border with Top=0 draws no outline even if its other
                // sides are thicker.
                if (th.Top > 0)
                {
                    sb.Append("context.lineWidth=" + b.BorderThickness.Top + ";\n");
                    sb.Append("context.strokeStyle='" + GetBrushStyle(b.BorderBrush, b.Opacity) + "';\n");
                    sb.Append("context.strokeRect(" + GetPointString(p) + "," + b.ActualWidth + "," + b.ActualHeight + ");\n");
                }
            }

            // The border is passed as the parent, so its child is drawn against the root canvas
            // like everything else.
            sb.Append(GetCanvasScript(b, c));

            return sb.ToString();
        }

        /// <summary>
        /// Dirty fix for HTML/JS linear gradient rendering
        /// when using applications like Expression Blend, brush motions can be tricky using the offset change
        /// </summary>
        /// <param name="gradient"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static double GetEffectiveLinearGradientOffset(LinearGradientBrush gradient, double width, double height, double offset)
        {
            // Returns the stop offset unchanged; the gradient, width and height do not affect the
            // result.
            return offset;
        }

        private static string GetLinearGradientFillScript(LinearGradientBrush gradient, Rect r)
        {
            // gradient orientation

            string ret = "";
            string gradientName = GetUniqueId();

            // The unique id becomes a JavaScript variable that is assigned without var. The Rect's
            // Left and Top are the start point and its Width and Height serve as the end point,
            // matching how GetRectangleScript builds it. For example, a 200x100 rectangle with
            // StartPoint (0,0) and EndPoint (0,1) gives createLinearGradient(0,0,0,100), and every
            // stop color is scaled by the gradient's Opacity.
            ret += gradientName + " = context.createLinearGradient(" + GetDoubleString(r.Left) + "," + GetDoubleString(r.Top) + "," + GetDoubleString(r.Width) + "," + GetDoubleString(r.Height) + ");\n";
            foreach (GradientStop stop in gradient.GradientStops)
            {
                ret += gradientName + ".addColorStop(" + GetDoubleString(stop.Offset) + ",'" + GetColorString(stop.Color, gradient.Opacity) + "');\n";
            }

            ret += "context.fillStyle=" + gradientName + ";\n";

            return ret;
        }

        public static string GetBrushDescription(Brush b, double w, double h)
        {
            string ret = null;

            if (b is SolidColorBrush)
            {
                // Solid brushes give a quoted rgba string scaled by the brush's own Opacity;
                // brushes that are neither solid nor a linear gradient give null.
                ret = "'" + GetColorString(((SolidColorBrush)b).Color, b.Opacity) + "'";
            }
            else if (b is LinearGradientBrush)
            {
                LinearGradientBrush gradient = b as LinearGradientBrush;

                StringBuilder sb = new StringBuilder();

                // Orientation is vertical only when EndPoint.Y exceeds StartPoint.Y, as with (0,0)
                // to (0,1); every other direction, including bottom-to-top, is reported as
                // horizontal. Each stop becomes a [color, offset] pair followed by a comma, the
                // last one included.
                sb.Append("{ Gradient: 'linear', Orientation: '" + ((gradient.EndPoint.Y > gradient.StartPoint.Y) ? "vertical" : "horizontal") + "', ");
                sb.Append(" GradientStops: [");
                foreach (GradientStop stop in (b as LinearGradientBrush).GradientStops)
                {
                    double offset = GetEffectiveLinearGradientOffset(gradient, w, h, stop.Offset);
                    sb.Append("['" + GetColorString(stop.Color, gradient.Opacity) + "'," + stop.Offset.ToString(CultureInfo.InvariantCulture) + "],");
                }

                sb.Append("]");
                sb.Append("}");

                ret = sb.ToString();
            }

            return ret;
        }

        private static string GetRectangleScript(Rectangle r, Point offset)
        {
            if (r == null) return "";

            StringBuilder ret = new StringBuilder();

            if (r.Fill != null)
            {
                // Solid fills use fillRect at the offset. Linear gradients scale their relative
                // start and end points by the rectangle's actual size and move them to the offset
                // before filling. Any other fill brush draws nothing.
                if (r.Fill is SolidColorBrush)
                {
                    ret.Append("context.fillStyle='" + GetBrushStyle(r.Fill, r.Opacity) + "';\n");
                    ret.Append("context.fillRect(" + GetPointString(offset) + "," + r.ActualWidth + "," + r.ActualHeight + ");\n");
                }
                else if (r.Fill is LinearGradientBrush)
                {
                    LinearGradientBrush gradient = r.Fill as LinearGradientBrush;

                    ret.Append(GetLinearGradientFillScript(gradient, new Rect(offset.X + gradient.StartPoint.X * r.ActualWidth, offset.Y + gradient.StartPoint.Y * r.ActualHeight, offset.X + gradient.EndPoint.X * r.ActualWidth, offset.Y + gradient.EndPoint.Y * r.ActualHeight)));
                    ret.Append("context.fillRect(" + GetPointString(offset) + "," + r.ActualWidth + "," + r.ActualHeight + ");\n");
                }
            }
            // The outline uses the same rectangle at the offset and is drawn only for a non-null
            // stroke with positive thickness.
            if (r.Stroke != null && r.StrokeThickness > 0)
            {
				ret.Append("context.lineWidth=" + r.StrokeThickness + ";\n");
                ret.Append("context.strokeStyle='" + GetBrushStyle(r.Stroke, r.Opacity) + "';\n");
                ret.Append("context.strokeRect(" + GetPointString(offset) + "," + r.ActualWidth + "," + r.ActualHeight + ");\n");
            }
            return ret.ToString();
        }

        private static string GetTextScript(TextBlock tb, Point offset)
        {
            // Empty text produces no script. The text's color is its Foreground through
            // GetBrushStyle, so a non-solid foreground draws transparent text.
            if (tb == null || tb.Text.Length == 0) return "";

            StringBuilder ret = new StringBuilder();

            ret.Append("context.fillStyle = '" + GetBrushStyle(tb.Foreground, tb.Opacity) + "';\n");
			// The font string carries the size, rounded to whole pixels by Math.Round's default
			// round-to-even rule, so 12.5 becomes 12px and 13.5 becomes 14px, and the generic
			// family that a canvas font string needs.
			ret.Append("context.font = '" + Math.Round(tb.FontSize) + "px sans-serif';\n");
            // A top baseline makes the offset the top-left corner of the text, matching where WPF
            // places a TextBlock.
            ret.Append("context.textBaseline = 'top';\n");
            // Backslashes are doubled before quotes and line breaks are escaped, so the added
            // escape characters are not doubled again; It's becomes It\'s inside the
            // single-quoted literal.
            ret.Append("context.fillText('" + tb.Text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n") + "'," + GetPointString(offset) + ");\n");

            return ret.ToString();
        }
    }
}
