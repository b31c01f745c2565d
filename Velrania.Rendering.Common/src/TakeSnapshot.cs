/*
 * Drives one server-side render of a dashboard page. It reads the target size and options from the
 * shared InterDomainData and asks the hosted app to navigate. It then takes the loaded root
 * element, runs any requested command, lays the element out, scales it and renders it through
 * SliceSnapshot. When SliceSnapshot raises Rendered, the result is either an answer to a REST
 * query or generated HTML, and HTML is wrapped with an image preload block, a partial-load panel
 * list and a page title script. The result goes into idd.Data, and only after the cache threads
 * finish are cookies set and the host told that rendering is complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Velrania.Runtime;
using ComponentArt.Win.DataVisualization.Charting;
using Enyim.Caching;
using Enyim.Caching.Memcached;
using System.Threading;
using System.IO.IsolatedStorage;
using ComponentArt.Html5.DataVisualization;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using NLog;
using System.Windows.Media.Effects;
using ComponentArt.Win.DataVisualization.Utils;
using System.Windows.Threading;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Render a XAML and slice it into DIV file. This class may be deprecated
    /// </summary>
    public class TakeSnapshot
    {

        /// <summary>
        /// Shared by every instance; both progress messages in Wait go to the Viewer logger.
        /// </summary>
        internal static Logger logger = NLog.LogManager.GetLogger("Viewer");
        private double width;
        private double height;
        private string xamlFileName;
        /// <summary>
        /// Matches either a CSS-style url(...) reference, with optional single or double quotes and
        /// a closing brace, or a double-quoted path of word characters and slashes ending in .png.
        /// MakeReadyDiv takes the shortest non-empty group of each match as the image source. The
        /// pattern is static and compiled, so one instance serves every render.
        /// </summary>
        private static Regex matchImage = new Regex(@"url\('?""?(.+?)'?""?\}?\)|""(([\w/]*?\.png))""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);    // this regex finds image URLs in xaml

        public FrameworkElement Element;
        public SliceSnapshot Slicer;
        public InterDomainData idd;

        public TakeSnapshot(AutoResetEvent _are)
            : this()
        {
        }

        /// <summary>
        /// The inter-domain data has to be fetched before BeginTakeSnapshot, which reads the XAML
        /// file name and target size from it; CacheConfig gets the same instance.
        /// </summary>
        public TakeSnapshot()
        {

            idd = ((IHostedApp)Application.Current).DsApp.Idd;
            CacheConfig.InterDomainData = idd;
            Slicer = new SliceSnapshot(idd);

            BeginTakeSnapshot();

        }

        /// <summary>
        /// Copies the target size into fields for TransformRootVisual. It then registers this
        /// instance as app.Snapshot before NavigateServer, so the app can reach it while
        /// navigating.
        /// </summary>
        private void BeginTakeSnapshot()
        {
            width = idd.Width;
            height = idd.Height;
            xamlFileName = idd.XamlFile;
            pageReady = false;

            HostedApp app = ((IHostedApp)Application.Current).DsApp;
            app.Snapshot = this;
            app.NavigateServer();

        }

        private int _dsAppVersion = 0;         // will be static once we finally migrate to using v3 always, but there are two app classes now - Viewer.app and RenderListener.app

        /// <summary>
        /// Read lazily by reflection from a private static int field named DsAppVersion on the
        /// running application type, defaulting to 1 when the field is missing or is not an int.
        /// Only positive values are cached, so a stored 0 or negative value is looked up again on
        /// every read. The setter discards its value.
        /// </summary>
        private int DsAppVersion
        {
            get
            {
                if (_dsAppVersion > 0)
                {
                    return _dsAppVersion;
                }

                _dsAppVersion = 1;

                Type type = Application.Current.GetType();
                System.Reflection.FieldInfo fi = type.GetField("DsAppVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                if (fi != null)
                {
                    object o = fi.GetValue(Application.Current);

                    if (o is int)
                    {
                        _dsAppVersion = (int)o;
                    }
                }

                return _dsAppVersion;
            }
            set { }
        }



        /// <summary>
        /// True only while ForceRender is running.
        /// </summary>
        bool pageReady = false;

        /// <summary>
        /// For Test Purpose only. 
        /// </summary>
        public void ForceRender()
        {
            pageReady = true;

            // Shared counters are reset before Slicer.ForceRender runs on the current element.
            RenderableControl.ResetCounters();

            Slicer.ForceRender(Element);

            pageReady = false;

        }


        /// <summary>
        /// Runs after Element is set and before NavigatePageComplete reads Command and
        /// CommandParameter from idd.
        /// </summary>
        private void PreparePageForRender()
        {
            ((IHostedApp)Application.Current).DsApp.SplitStartupArgs();

            bool doFirstLoad = idd.FirstLoad;
            object dataContextName = idd.DataContext;
        }

    


        /// <summary>
        /// scale
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void TransformRootVisual(double width, double height)
        {
            // we have a contextual scale factor, we apply here for legacy multi-res rendering based on XAML size, add a scale modifier here
            double xamlWidth = Element.Width;
            double xamlHeight = Element.Height;

            // Fits the element inside the target box while keeping its aspect ratio. For example,
            // a 1600x900 XAML drawn into 800x600 gives 0.5 and 0.667, and the smaller value, 0.5,
            // wins so both sides fit.
            double scaleW = width / xamlWidth;
            double scaleH = height / xamlHeight;

            double scale = scaleW < scaleH ? scaleW : scaleH;


            // A positive idd.Scale multiplies the fit factor, so 0.5 with idd.Scale 2 becomes 1.0;
            // a zero or negative idd.Scale leaves the factor alone.
            if (idd.Scale > 0.0d)
            {
                scale *= idd.Scale;
            }

            // Only a negative result falls back to 1; a result of zero stays zero.
            if (scale < 0.0d)
            {
                scale = 1.0d;
            }

            // The final factor goes to RenderableControl.ScaleXY and back into idd.Scale,
            // replacing the multiplier that was read above.
            RenderableControl.ScaleXY = scale;

            // stick it in the idd for other rendering things to use
            idd.Scale = scale;

        }

        /// <summary>
        /// Order matters here: the command runs and ContextApplied is raised before layout. The
        /// Rendered handler is attached before ForceRender, so it is in place before rendering
        /// starts.
        /// </summary>
        public void NavigatePageComplete(FrameworkElement _element)
        {
            Element = _element;

            PreparePageForRender();
            string command = idd.Command;
            string cmdParam = idd.CommandParameter;
           
                // command invocation is an app level thing now
                if (!string.IsNullOrEmpty(command))
                {
                    Slicer.InvokeCommand(Element, command, cmdParam);
                }
            
            ((IHostedApp)Application.Current).DsApp.RaiseContextApplied();

            // Removing before adding keeps a single subscription even if this method is called
            // more than once.
            Slicer.Rendered -= Dashboard_Rendered;
            Slicer.Rendered += Dashboard_Rendered;


            // Measure and Arrange use the XAML's own declared size, not the target size; fitting
            // to the target is done afterwards through the scale factor.
            Size desired = new Size(Element.Width, Element.Height);

            Element.Measure(desired);
            Rect size = new Rect(desired);
            Element.Arrange(size);

            TransformRootVisual(width, height);

            ForceRender();

        }

        private void Dashboard_Rendered(object sender, EventArgs e)
        {
            // Detaches itself first, so it handles one Rendered event per subscription.
            Slicer.Rendered -= Dashboard_Rendered;
            
            string result = "";

            // REST queries are chosen by prefix. A query starting with |getprops lists the data
            // context's public properties. A query starting with |getcontext serializes the whole
            // data context to JSON and keeps a copy in idd.JSONDataContext. Anything else is
            // passed to Slicer.EvaluateExpression against the data context.
            if (idd.DeliveryMode == DeliveryMode.REST)
            {
                if (idd.RestQuery.StartsWith("|getprops"))
                {
                    result = this.GetPropertiesInDataContext();
                }
                else if (idd.RestQuery.StartsWith("|getcontext"))
                {
                    result = idd.JSONDataContext = JsonHelper.Serialize(Element.DataContext);
                }
                else
                {                    
                    result = Slicer.EvaluateExpression(Element.DataContext, idd.RestQuery);
                }
                
            }
            else
            {
                result = Slicer.MakeHtml(Element);
            }

            // NOJS, IMAGE, IMAGERAW and REST results go back unchanged; HTML5 and NULL get the
            // preload, panel and title scripts added by MakeReadyDiv.
            if (idd.DeliveryMode == DeliveryMode.NOJS || idd.DeliveryMode == DeliveryMode.IMAGE || idd.DeliveryMode == DeliveryMode.IMAGERAW)
            {
                idd.Data = result;
            }
            else if(idd.DeliveryMode == DeliveryMode.REST)
            {
                idd.Data = result;
            }
            else
            {
                idd.Data = MakeReadyDiv(result);
            }

            // Runs for every mode, so the host is signalled only after idd.Data has been set.
            Wait();
        }


        /// <summary>
        /// Emits one prop element per public property of the data context's runtime type; for
        /// example, a string property Title gives type System.String and the text Title. Nothing
        /// separates the elements and there is no enclosing root element.
        /// </summary>
        private string GetPropertiesInDataContext()
        {
            StringBuilder sb = new StringBuilder();
            Type t = this.Element.DataContext.GetType();
            System.Reflection.PropertyInfo[] PropertiesInfo = t.GetProperties();

            foreach (var property in PropertiesInfo)
            {
                sb.Append("<prop type=\"");
                sb.Append(property.PropertyType.ToString());
                var attributes = Attribute.GetCustomAttributes(t);
                sb.Append("\">");
                sb.Append(property.Name);
                sb.Append("</prop>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The output order is a hidden div of preload images, a script that counts them, the
        /// partial-load panel script, the title script, and then the rendered html itself.
        /// </summary>
        private string MakeReadyDiv(string html)
        {
            StringBuilder ret = new StringBuilder();
            MatchCollection matches = matchImage.Matches(html);

            ret.AppendLine("<div id=\"repl_preload\" style=\"display: none;\" >");

            // extract all image paths from xaml, put them into a div

            List<string> imgSrcs = new List<string>();

            foreach (Match match in matches)
            {
                string shortestValue = "";

                // Group 0 is the whole match, so the loop starts from it and switches to any
                // shorter non-empty group, leaving the bare path. For url('img/a.png') it picks
                // img/a.png, and for a quoted icons/b.png it picks icons/b.png.
                foreach (Group g in match.Groups)
                {
                    if (shortestValue.Length == 0 || (g.Value.Length > 0 && g.Value.Length < shortestValue.Length))
                    {
                        shortestValue = g.Value;
                    }
                }

                // Duplicates are skipped while first-seen order is kept, so the ids pl0, pl1 and
                // so on follow the order in which images appear in the html.
                if (!imgSrcs.Contains(shortestValue))
                {
                    imgSrcs.Add(shortestValue);
                }
            }


            int i = 0;

            foreach (string imgSrc in imgSrcs)
            {

                ret.Append("  <img id=\"");
                ret.Append("pl");
                ret.Append(i.ToString());
                ret.Append("\" src=\"");
                ret.Append(imgSrc);
                ret.AppendLine("\" />");

                i++;
            }

            ret.Append("</div>");

            // make a script block that awaits load or error on each image, send initPreload as # of images
            ret.AppendLine("<script type=\"text/javascript\">");

            // The page must already define initPreload, imageLoaded and jQuery's $. With two
            // images this emits initPreload(2) and hooks imageLoaded to both the load and the
            // error events of pl0 and pl1, so a broken image still counts as done.
            ret.Append("  initPreload(");
            ret.Append(i);
            ret.AppendLine(");");

            for (var j = 0; j < i; j++)
            {
                ret.Append("  $(\"#");
                ret.Append("pl");
                ret.Append(j.ToString());
                ret.AppendLine("\").load(imageLoaded).error(imageLoaded);");

            }

            ret.AppendLine("</script>");

            return ret.ToString() + this.MakePartialLoadPanelArray() + this.GetPageTitleScript() + html;
        }


        /// <summary>
        /// Builds a script that swaps the preload div for repl_preload and sets partialLoadPanelIds
        /// from RenderableControl.partialLoadDivNames. Names are joined by "," inside one outer
        /// pair of quotes: a and b give new Array("a","b"), and an empty list gives new Array("")
        /// holding one empty string. Names are written as they are, without escaping.
        /// </summary>
        private string MakePartialLoadPanelArray()
        {
            StringBuilder ret = new StringBuilder("<script type=\"text/javascript\" >");

            // swap to the div the static html content's been loaded into
            ret.AppendLine("  swapDiv('preload','repl_preload');");
            ret.Append("  partialLoadPanelIds = new Array(\"");

            bool separatorNeeded = false;

            foreach (string s in RenderableControl.partialLoadDivNames)
            {
                if (separatorNeeded)
                {
                    ret.Append("\",\"");
                }

                ret.Append(s);

                separatorNeeded = true;
            }

            ret.AppendLine("\");");


            ret.AppendLine("</script>");

            return ret.ToString();

        }

        private string GetPageTitleScript()
        {
            StringBuilder sb = new StringBuilder();
            // A null title or subtitle becomes an empty string, so the spans and the script always
            // get a value.
            string dashboardTitle = (this.idd.DashboardTitle == null) ? string.Empty : this.idd.DashboardTitle;
            string dashboardSubtitle = (this.idd.DashboardSubtitle == null) ? string.Empty : this.idd.DashboardSubtitle;


            // Only the less-than sign is replaced in the hidden spans. The script values below go
            // through JsonConvert, so they become quoted JavaScript string literals.
            sb.Append("<span id=\"VelraniaDashboardTitle\" style=\"display:none;\">" + dashboardTitle.Replace("<", "&lt;") + "</span>");
            sb.Append("<span id=\"VelraniaDashboardSubTitle\" style=\"display:none;\">" + dashboardSubtitle.Replace("<", "&lt;") + "</span>");

            sb.AppendLine("<script type=\"text/javascript\">");
            sb.Append("window.VelraniaDashboardTitle = " + Newtonsoft.Json.JsonConvert.SerializeObject(dashboardTitle) + ";\n");
            sb.Append("window.VelraniaDashboardSubTitle = " + Newtonsoft.Json.JsonConvert.SerializeObject(dashboardSubtitle) + ";\n");
            sb.Append("document.title = window.VelraniaDashboardTitle;\n");
            sb.AppendLine("</script>");

            return sb.ToString();
        }


        private void Wait()
        {
            // at this point, we are done with the xaml/wpf side of things
            // cache access (not caching) are performed in threads for speed, need to wait for those to complete

            logger.Info("TakeSnapshot wait for cache threads to complete. {0}", idd.XamlFile);

            // Blocks until the cache threads return; cookies and RenderComplete follow, so the
            // host receives nothing until cache access has finished.
            RenderableControl.WaitForCache();

            logger.Info("TakeSnapshot cache threads complete. {0}", idd.XamlFile);
                        
            // as soon as those have returned, we can start transferring data back to server

            ((IHostedApp)Application.Current).DsApp.SetCookies();
            ((IHostedApp)Application.Current).RenderComplete();
        }

        public void Shutdown()
        {
            System.Windows.Application.Current.MainWindow.Close();
        }

        #region p/invoke for WM_TIMER message

        /// <summary>
        /// Intercepts application Windows Messages.
        /// </summary>
        /// <param name="hwnd">Window handle of the app.</param>
        /// <param name="message">WM message.</param>
        /// <param name="wParam">First message parameter.</param>
        /// <param name="lParam">Second message parameter.</param>
        /// <param name="handled">'true' to ignore the message, 
        /// 'false' to handle the message as usual.</param>
        /// <returns></returns>
        private static IntPtr ApplicationMessageFilter(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // do nothing
            return IntPtr.Zero;
        }
        #endregion

    }


}
