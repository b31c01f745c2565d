/*
 * Base class for per-control web renderers, plus the shared static state and helpers those
 * renderers use. TestIsRenderToWeb maps a WPF element's type to a renderer type for the current
 * delivery mode, and callers create that renderer with Activator, set idd, and call RenderParts.
 * Static counters give each rendered control a unique div id and must be cleared with
 * ResetCounters before each page render, because they are shared by every instance. The helpers
 * scale geometry by the shared ScaleXY, capture elements to PNG bytes, build absolutely positioned
 * image divs and div-swap scripts, and read binding paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using System.Windows.Data;
using System.Windows.Automation.Peers;

namespace Velrania.Rendering.Common
{
    public abstract class RenderableControl
    {
        private const int SECONDS_TIMEOUT = 60;

        /// <summary>
        /// Starts at a count of one; ResetCounters restores that count and WaitForCache releases
        /// it, so the two must alternate.
        /// </summary>
        private static CountdownEvent cacheCountdownEvent = new CountdownEvent(1);
        public static List<string> partialLoadDivNames = new List<string>();
        /// <summary>
        /// Set by whoever creates the renderer, right after Activator.CreateInstance; BuildDiv and
        /// RenderToBitmap read it.
        /// </summary>
        public InterDomainData idd;
        /// <summary>
        /// Keyed by renderer type name; holds the last number handed out by GetNextCount for that
        /// key.
        /// </summary>
        public static Dictionary<string, int> partCounter = new Dictionary<string, int>();

        /// <summary>
        /// Receives the div id, the element and its root in the context, and returns this control's
        /// markup; for HTML5 the caller appends a closing &lt;/div&gt; after it.
        /// </summary>
        public abstract string RenderParts(RenderContext context);

        public virtual string GetOutputId()
        {
            return null;
        }


        public virtual FrameworkElement GetChildElement()
        {
            return null;
        }

        public virtual FrameworkElement GetParentElement()
        {
            return null;
        }

        public virtual string GetClosingString()
        {
            return null;
        }
        /// <summary>
        /// Hook for subclasses to adjust the capture rectangle; RenderToBitmap calls it with
        /// unscaled bounds before applying the scale factor.
        /// </summary>
        public virtual System.Windows.Rect GetRenderBounds(System.Windows.Rect measuredBounds)
        {
            return measuredBounds;
        }

        public virtual void ShowAfterRender(FrameworkElement fe)
        {

        }
        public virtual void HideBeforeRender(FrameworkElement fe)
        {

        }

        /// <summary>
        /// Shared by every renderer and by the HTML5 data script; until it is set it is zero, and
        /// every Scale result would then be zero.
        /// </summary>
        public static double ScaleXY { get; set; }

        /// <summary>
        /// Run once per page render, before any ids are handed out or WaitForCache is called.
        /// </summary>
        public static void ResetCounters()
        {
            cacheCountdownEvent.Reset();
            partCounter = new Dictionary<string, int>();
            partialLoadDivNames = new List<string>();
        }

        /// <summary>
        /// Releases the single count set by ResetCounters and then blocks for at most 60 seconds.
        /// Calling this twice without a ResetCounters in between signals an event that is already
        /// at zero, which CountdownEvent rejects with an exception.
        /// </summary>
        public static void WaitForCache()
        {
            cacheCountdownEvent.Signal();
            cacheCountdownEvent.Wait(SECONDS_TIMEOUT * 1000);
        }

        /// <summary>
        /// Numbers instances of a key from zero, for example "XYChart" yields 0, then 1, then 2. A
        /// null or empty key always yields 0 and is not recorded.
        /// </summary>
        public static int GetNextCount(string ctrl)
        {
            int count = 0;
            if (string.IsNullOrEmpty(ctrl))
            {
                return 0;
            }

            if (partCounter.ContainsKey(ctrl))
            {
                count = partCounter[ctrl] = partCounter[ctrl] + 1;
            }
            else
            {
                partCounter.Add(ctrl, 0);
                count = 0;
            }
            return count;
        }

        /// <summary>
        /// Command encapsulates information about technique of rendering child elements that got returned
        /// true or false depending on returned result
        /// </summary>
        /// <returns>true/false</returns>
        public virtual bool ContainsRenderChildren()
        {
            return false;
        }

        /// <summary>
        /// Pbgra32 is the premultiplied BGRA format that RenderTargetBitmap works in.
        /// </summary>
        private readonly PixelFormat DefaultPixelFormat = PixelFormats.Pbgra32;

        /// <summary>
        /// Keyed by "token:full type name". Null results are stored too, so a type with no renderer
        /// is not looked up again.
        /// </summary>
        private static Dictionary<string, Type> renderToWebTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Derives a renderer type name from the element's type name. For example, in HTML5 mode
        /// ComponentArt.Win.DataVisualization.Charting.XYChart becomes
        /// Velrania.Rendering.Html5.Charting.XYChart, and System.Windows.Controls.TextBlock becomes
        /// Velrania.Rendering.Html5.Controls.TextBlock. Other namespaces keep their name unchanged.
        /// Returns null when no matching RenderableControl subclass is found.
        /// </summary>
        public static Type TestIsRenderToWeb(FrameworkElement fe, InterDomainData idd)
        {
            string key = fe.GetType().ToString();
            string name = GetTokenForDeliveryMode(idd.DeliveryMode);

            string cacheKey = name + ":" + key;
            if (renderToWebTypes.ContainsKey(cacheKey))
            {
                return renderToWebTypes[cacheKey];
            }

            string VelraniaRenderingNamespace = "Velrania.Rendering." + name;

            if (key.StartsWith("ComponentArt."))
            {
                key = key.Replace("ComponentArt.Win.DataVisualization", "Velrania.Rendering." + name);
            }
            else if (key.StartsWith("Velrania."))
            {
                // Only the leading "Velrania" in the name is changed.
                key = "Velrania.Rendering." + name + key.Substring("Velrania".Length);
            }
            else if (key.StartsWith("System.Windows"))
            {
                // Only the simple class name is kept, so types from different System.Windows
                // namespaces that share a name map to the same renderer.
                string s = key.Split('.').Last();
                key = VelraniaRenderingNamespace + ".Controls." + s;
            }

            //The renderers can either true render in VelraniaRenderingNamespace or CustomRenderers namespace
            var t = typeof(RenderableControl);
            // The assembly "CustomRenderers.<token>" is tried first, so a renderer there takes
            // precedence over the built-in one of the same name. The lookup ignores case and does
            // not throw when nothing is found.
            Type ret = Type.GetType(key + ",CustomRenderers." + name, false, true);
            // A found type that does not derive from RenderableControl is discarded, so the next
            // source can be tried.
            if (ret != null && !ret.IsSubclassOf(t))
            {
                ret = null;
            }
            if (ret == null)
            {
                ret = Type.GetType(key + ", " + VelraniaRenderingNamespace, false, true);
                if (ret != null && !ret.IsSubclassOf(t))
                {
                    ret = null;
                }
            }

            lock (renderToWebTypes)
            {
                renderToWebTypes[cacheKey] = ret;
            }

            return ret;
        }

        #region double to point scaling stuff
        public double Scale(double d)
        {
            return Scale(d, true);
        }

        /// <summary>
        /// Math.Round rounds half to even: with ScaleXY 1.5, Scale(5) gives 7.5, which rounds to 8,
        /// and Scale(3) gives 4.5, which rounds to 4.
        /// </summary>
        public double Scale(double d, bool round)
        {
            if (!round)
            {
                return d * ScaleXY;
            }
            return Round(d * ScaleXY);
        }

        public Point Scale(Point p)
        {
            return Scale(p, true);
        }

        public Point Scale(Point p, bool round)
        {
            return new Point(Scale(p.X, round), Scale(p.Y, round));
        }

        public Size Scale(Size s)
        {
            return Scale(s, true);
        }

        public Size Scale(Size s, bool round)
        {
            return new Size(Scale(s.Width, round), Scale(s.Height, round));
        }

        public Rect Scale(Rect r)
        {
            return Scale(r, true);
        }

        /// <summary>
        /// Location and size are rounded separately, so the right edge may differ by one pixel from
        /// rounding the scaled edge.
        /// </summary>
        public Rect Scale(Rect r, bool round)
        {
            return new Rect(Scale(r.Location, round), Scale(r.Size, round));
        }

        public Thickness Scale(Thickness t)
        {
            return Scale(t, true);
        }

        public Thickness Scale(Thickness t, bool round)
        {
            return new Thickness(Scale(t.Left, round), Scale(t.Top, round), Scale(t.Right, round), Scale(t.Bottom, round));
        }

        public double Round(double d)
        {
            return Math.Round(d);
        }

        public Point Round(Point p)
        {
            return new Point(Round(p.X), Round(p.Y));
        }

        public Rect Round(Rect r)
        {
            return new Rect(Math.Round(r.X), Math.Round(r.Y), Math.Round(r.Width), Math.Round(r.Height));
        }

        public Thickness Round(Thickness t)
        {
            return new Thickness(Math.Round(t.Left), Math.Round(t.Top), Math.Round(t.Right), Math.Round(t.Bottom));
        }
        #endregion


        public BitmapSource RenderToBitmap(FrameworkElement target)
        {
            return RenderToBitmap(target, ScaleXY);
        }

        /// <summary>
        /// The token names both the renderer namespace and the assembly. Only HTML5 gets its own
        /// renderers; every other mode uses the Image ones.
        /// </summary>
        public static string GetTokenForDeliveryMode(DeliveryMode dm)
        {
            switch (dm)
            {
                case DeliveryMode.HTML5:
                    return "Html5";
                case DeliveryMode.IMAGE:
                    return "Image";
                case DeliveryMode.IMAGERAW:
                    return "Image";
                case DeliveryMode.NOJS:
                    return "Image";
            }

            return "Image";
        }

        /// <summary>
        /// work based on target's actual dimension. Additional scale factor is acknowledged
        /// </summary>
        /// <param name="target"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public BitmapSource RenderToBitmap(FrameworkElement target, double scale)
        {
            if (idd != null && idd.DevicePixelRatio > 1)
            {
                scale = scale * idd.DevicePixelRatio;
            }

            System.Windows.Rect bounds = VisualTreeHelper.GetDescendantBounds(target);

            // For an element whose type is named Map, the actual size from the origin is used
            // instead of its descendant bounds.
            if (target.GetType().Name=="Map")
            {
                bounds = new Rect(0, 0, Math.Ceiling(target.ActualWidth), Math.Ceiling(target.ActualHeight));
            }

            // GetDescendantBounds can report infinite extents; the actual size is used instead.
            if (double.IsInfinity(bounds.Width) || double.IsInfinity(bounds.Height))
            {
                bounds = new Rect(0, 0, target.ActualWidth, target.ActualHeight);
            }
            target.UpdateLayout();

            bounds = GetRenderBounds(bounds);
            bounds.Scale(scale, scale);

            int width = (int)Math.Ceiling(target.ActualWidth * scale);
            int height = (int)Math.Ceiling(target.ActualHeight * scale);

            // At 96 DPI one device-independent unit equals one pixel, so the scale alone sets the
            // resolution.
            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96, 96, DefaultPixelFormat);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Painting through a VisualBrush into a separate DrawingVisual puts the content at
                // the scaled bounds, not at the element's position in its parent.
                VisualBrush vb = new VisualBrush(target);
                dc.DrawRectangle(vb, null, bounds);
            }
            rtb.Render(dv);

            return rtb;
        }

        public byte[] ExportToByteArray(BitmapSource bs)
        {
            return ExportToByteArray(bs, bs.Format);
        }

        /// <summary>
        /// negative opacity to hide the object, opacity==1d to reveal
        /// </summary>
        /// <param name="fe"></param>
        /// <param name="opacity"></param>
        public void SetOpacityOnChildren(FrameworkElement fe, double opacity)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(fe);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject childDO = VisualTreeHelper.GetChild(fe, i);
                if (childDO is FrameworkElement)
                {
                    FrameworkElement childFE = childDO as FrameworkElement;
                    while (XamlRenderUtils.ResolveChildElement(ref childFE, idd) == false) { };
                    Type t = RenderableControl.TestIsRenderToWeb(childFE, idd);
                    if (t != null && childFE.IsEnabled)
                    {
                        RenderableControl rc = (RenderableControl)Activator.CreateInstance(t);
                        rc.idd = this.idd;
                        // Only exactly 1 counts as showing; any other value calls
                        // HideBeforeRender.
                        if (opacity == 1d)
                        {
                            rc.ShowAfterRender(childFE);
                        }
                        else
                        {
                            rc.HideBeforeRender(childFE);
                        }
                        if (opacity == 1d && childFE.Opacity == -1d)
                        {
                            childFE.Opacity = 0;
                        }
                        else if (opacity == 0d && childFE.Opacity == 0d)
                        {
                            childFE.Opacity = -1d;
                        }
                        else
                        {
                            childFE.Opacity = opacity;
                        }
                    }
                    else
                    {
                        SetOpacityOnChildren(childFE, opacity);
                    }
                }
            }
        }

        #region document stuff
        public string BuildDiv(string id, string imageUrl, Point xy, Rect wh)
        {
            return BuildDiv(id, imageUrl, "", xy, wh);
        }
        /// <summary>
        /// Opens an absolutely positioned div that shows the image as its background; the div is
        /// left open for the caller to close. The id and URL are inserted as given.
        /// </summary>
        public string BuildDiv(string id, string imageUrl, string cssClass, Point xy, Rect wh)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div id=\"");
            sb.Append(id);
            sb.Append("\" style=\"overflow:hidden;background-image:url(");
            sb.Append(imageUrl);
            sb.Append(");background-repeat:no-repeat;position:absolute;top:");
            sb.Append(xy.Y);
            sb.Append("px;left:");
            sb.Append(xy.X);
            sb.Append("px;width:");
            sb.Append(wh.Width);
            sb.Append("px;height:");
            sb.Append(wh.Height);
            sb.Append("px; ");
            // On high-density screens the bitmap is larger than the div, so background-size
            // shrinks it back to the CSS size.
            if (idd.DevicePixelRatio > 1)
            {
                sb.Append("background-size:");
                sb.Append(wh.Width);
                sb.Append("px ");
                sb.Append(wh.Height);
                sb.Append("px;");
            }
            sb.Append("\" ");
            sb.Append("class=\"ca-untouchable " + cssClass + "\">");
            return sb.ToString();
        }

        /// <summary>
        /// Emits a call to swapDiv, which the hosting page must define; both ids are inserted as
        /// given inside double quotes.
        /// </summary>
        public string ConstructReplaceDivScript(string current, string replacement)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<script type=\"text/javascript\">");
            sb.AppendLine("  swapDiv(\"" + current + "\", \"" + replacement + "\" );");
            sb.AppendLine("</script>");
            return sb.ToString();
        }
        #endregion

        protected RenderableControl()
        {
        }

        /// <summary>
        /// Converts the bitmap first when the requested format differs, then returns the bytes of a
        /// single-frame PNG.
        /// </summary>
        public byte[] ExportToByteArray(BitmapSource bs, PixelFormat pixelFormat)
        {
            if (pixelFormat != bs.Format)
            {
                bs = new FormatConvertedBitmap(bs, pixelFormat, bs.Palette, 0);
            }

            byte[] b;
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bs));
                enc.Save(outStream);
                // The encoder leaves the stream at its end, so the stream is rewound before the
                // bytes are read back.
                outStream.Seek(0, SeekOrigin.Begin);
                using (BinaryReader read = new BinaryReader(outStream))
                {
                    b = read.ReadBytes((int)outStream.Length);
                    read.Close();
                }

                outStream.Close();
            }
            return b;
        }




        public static string GetBindingPath(DependencyObject target, DependencyProperty dp)
        {
            return GetBindingPath(target, dp, null, false);
        }

        public static string GetBindingPath(DependencyObject target, DependencyProperty dp, IEnumerable<string> bindingContext)
        {
            return GetBindingPath(target, dp, bindingContext, false);
        }


        /// <summary>
        /// Joins the context segments with the binding's path and removes the dot before an
        /// indexer. Example: context ["Orders"] with path "[0].Total" gives "Orders.[0].Total",
        /// then "Orders[0].Total". Returns "" when there is no binding, or when twoWayOnly is set
        /// and the binding is not TwoWay. A binding with an empty path returns the context alone.
        /// </summary>
        public static string GetBindingPath(DependencyObject target, DependencyProperty dp, IEnumerable<string> bindingContext, bool twoWayOnly)
        {
            List<string> l = (bindingContext != null) ?
                                new List<string>(bindingContext) :
                                new List<string>();
            Binding b = BindingOperations.GetBinding(target, dp);
            if (b != null)
            {
                if (!twoWayOnly || (twoWayOnly && b.Mode == BindingMode.TwoWay))
                {
                    string btp = (b.Path != null) ? b.Path.Path : null;
                    if (!string.IsNullOrEmpty(btp))
                    {
                        l.Add(btp);
                    }
                    return String.Join(".", l).Replace(".[", "[");
                }
            }

            return "";
        }

        /// <summary>
        /// Only HTML5 renderers leave a div open that the caller must close.
        /// </summary>
        public static string GetClosingElementForDeliveryMode(DeliveryMode dm)
        {
            switch (dm)
            {
                case DeliveryMode.HTML5:
                    return "</div>";
                case DeliveryMode.IMAGE:
                    return "";
                case DeliveryMode.IMAGERAW:
                    return "";
                case DeliveryMode.NOJS:
                    return "";
            }

            return "";
        }

        /// <summary>
        /// Produces a double-quoted JSON string literal with escapes, ready to embed in a script.
        /// </summary>
        public static string EscapeString(string s)
        {
            return JsonConvert.SerializeObject(s);
        }
    }
}
