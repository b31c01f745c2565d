/*
 * Serves dashboard render requests as an async HTTP handler. BeginProcessRequest turns off
 * caching, captures the CSS bundle URLs and queues ProcessRequest on the thread pool with an
 * AsyncRequestState. ProcessRequest parses the query string into Parameters and picks a delivery
 * mode. With no device and no nojs or image fallback, it calls processHtml, which fills the
 * placeholders of an HTML template and writes the page. Otherwise one DashboardOutput subclass is
 * chosen and given the request state so it can write the response. The CSS URLs must be set in
 * BeginProcessRequest before processHtml reads them.
 */
using System;
using System.Linq;
using System.Web;
using System.Resources;

using System.Text.RegularExpressions;

using System.Diagnostics;

using Velrania.Rendering;
using Velrania.Rendering.Common;

using NLog;
using System.Threading;

namespace Velrania.Rendering.Server
{
    public class Renderer : IHttpAsyncHandler
    {
        public static bool IsSuspended = false;

        /// <summary>
        /// Holds the writer chosen for the current request; with IsReusable false, ASP.NET does not
        /// reuse a handler instance across requests.
        /// </summary>
        DashboardOutput output;

        internal static Logger logger = LogManager.GetLogger("Server");

        /// <summary>
        /// Bundle URLs for the main, mobile and IE CSS, set in BeginProcessRequest and substituted
        /// into the template by processHtml.
        /// </summary>
        string cssBundleUrl;
        string cssMobileBundleUrl;
        string cssIeBundleUrl;

        /// <summary>
        /// Each pattern matches its placeholder literally, since the braces do not form a regex
        /// quantifier; Replace substitutes every occurrence in the template.
        /// </summary>
        public static Regex injectXaml = new Regex("{--DASHBOARDPATH--}", RegexOptions.Singleline);
        public static Regex injectOutput = new Regex("{--OUTPUT--}", RegexOptions.Singleline);
        public static Regex injectToken = new Regex("{--TOKEN--}", RegexOptions.Singleline);
        public static Regex injectBackground = new Regex("{--BACKGROUND--}", RegexOptions.Singleline);
        public static Regex injectRootPanel = new Regex("{--ROOTPANEL--}", RegexOptions.Singleline);

        // the following are used to inject js file paths
        public static Regex injectBaseJs = new Regex("{--BASEJSPATH--}", RegexOptions.Singleline);
        public static Regex injectOutputJs = new Regex("{--OUTPUTJSPATH--}", RegexOptions.Singleline);
        public static Regex injectAdminJs = new Regex("{--ADMINJSPATH--}", RegexOptions.Singleline);

        // for use when async method calls are needed to be http VERB
        public static Regex injectAjaxVerb = new Regex("{--AJAXVERB--}", RegexOptions.Singleline);

        // extra args
        public static Regex injectCustomParams = new Regex("//{ --ADDCUSTOMPARAMS-- }", RegexOptions.Singleline);

        // page title mode
        public static Regex injectPageTitleMode = new Regex("{--TITLEMODE--}", RegexOptions.Singleline);

        /// <summary>
        /// Placeholders that begin with // are written as script comments, so replacing them with
        /// an empty string removes the marker entirely.
        /// </summary>
        public static Regex injectDatacontext = new Regex("//{--DATACONTEXT--}", RegexOptions.Singleline);

        public static Regex injectJsVersion = new Regex("{--JSVERSION--}", RegexOptions.Singleline);

        public static Regex injectCssBundle = new Regex("{--CSSBUNDLE--}", RegexOptions.Singleline);
        public static Regex injectCssMobileBundle = new Regex("{--CSSMOBILEBUNDLE--}", RegexOptions.Singleline);
        public static Regex injectCssIeBundle = new Regex("{--CSSIEBUNDLE--}", RegexOptions.Singleline);

        public static Regex injectOverrides = new Regex("//{--OVERRIDES--}", RegexOptions.Singleline);

        /// <summary>
        /// False, so a fresh handler serves each request and the output and CSS fields belong to
        /// that request alone.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Runs on a thread-pool thread with the AsyncRequestState that BeginProcessRequest queued.
        /// </summary>
        public void ProcessRequest(Object state)
        {
            AsyncRequestState rs = (AsyncRequestState)state;
            HttpContext context = rs.Context;

            Parameters parameters = Utils.QueryStringToParameters(context.Request);

            // Default writer, left in place when processHtml handles the request.
            output = new NullOutput();

            DeliveryMode mode = DeliveryMode.Html5;
            // An explicit output mode turns off device detection. Example: output naming ImageNoJs
            // becomes Image below; nojs=true with no output gives NoJs.
            if (!String.IsNullOrEmpty(parameters.output))
            {
                parameters.ignoredevice = true;
                mode = Utils.GetDeliveryModeFromString(parameters.output);
            }
            // legacy support
            if (mode == DeliveryMode.ImageNoJs)
            {
                mode = DeliveryMode.Image;
            }
            else if (parameters.nojs == true)
            {
                mode = DeliveryMode.NoJs;
            }
            else
            {
                // default render uses the device slug (from query params or from the user agent).  no device name means use html 
                if (String.IsNullOrEmpty(parameters.device))
                {
                    // Reached whenever mode is not ImageNoJs, nojs is not true and device is
                    // empty, even if output named another mode; the template page is served
                    // instead of a DashboardOutput.
                    processHtml(rs, parameters);
                    return;
                }
            }


            // SPECIAL CASE:  canvas support
            if ((mode == DeliveryMode.Html5) && (parameters.canvas == false))
            {
                // there is no point in trying to render html if the device capabilities say that there is no canvas support
                mode = DeliveryMode.Image;
            }


            // Example: device given, output empty, canvas false, so Html5 was turned into Image
            // above and ImageOutput is used. Any mode not listed falls back to NullOutput.
            switch (mode)
            {
                case DeliveryMode.NoJs:
                    output = new NoJsOutput();
                    break;
                case DeliveryMode.Html5:
                    output = new Html5Output();
                    break;
                case DeliveryMode.Image:
                    output = new ImageOutput();
                    break;
                default:
                    output = new NullOutput();
                    break;
            }


            // Set before ProcessRequest so the writer has the request state when it responds.
            output.RequestState = rs;
            output.ProcessRequest(context, parameters);
          

        }

        /// <summary>
        /// Runs on the request thread: it prepares the response and returns the AsyncRequestState
        /// as the IAsyncResult while the work continues on the pool.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object extraData)
        {
            // The response is buffered rather than streamed as it is written.
            context.Response.BufferOutput = true;
            AsyncRequestState rs = new AsyncRequestState(cb, context);

            rs.Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Resolved here, before the hand-off to the pool, and kept in fields for processHtml.
            cssBundleUrl = System.Web.Optimization.Styles.Url("~/main.css").ToString();
            cssMobileBundleUrl = System.Web.Optimization.Styles.Url("~/mobile.css").ToString();
            cssIeBundleUrl = System.Web.Optimization.Styles.Url("~/ie.css").ToString();

            ThreadPool.QueueUserWorkItem(ProcessRequest, rs);
            return rs;
        }

        public void EndProcessRequest(IAsyncResult ar)
        {
            AsyncRequestState rs = (AsyncRequestState)ar;
        }


        /// <summary>
        /// Builds the page from templates/flexAjax.htm, or admin.htm when admin=true, by replacing
        /// each placeholder in turn. It then writes the page as text/html through a NullOutput.
        /// </summary>
        private void processHtml(Object state, Parameters parameters)
        {
            AsyncRequestState rs = (AsyncRequestState)state;
            HttpContext context = rs.Context;

            string template = "flexAjax.htm";

            // Default dashboard path from app settings, overridden by xamlFile, which is
            // JS-string-encoded because it is placed inside script.
            string xaml = Utils.AppSetting("defaultdashboard");

            if (!String.IsNullOrEmpty(parameters.xamlFile))
            {
                xaml = HttpUtility.JavaScriptStringEncode(parameters.xamlFile);
            }

            if (parameters.admin == true)
            {
                template = "admin.htm";
            }

            // read the template file
            Utils u = new Utils();
            // The template path is resolved with MapPath, relative to the current request path.
            string output = u.ReadFileNoLock(context.Server.MapPath("./templates/" + template));

            // inject the xaml path
            output = injectXaml.Replace(output, xaml);

            // inject the output mode
            output = injectOutput.Replace(output, HttpUtility.JavaScriptStringEncode(parameters.output));
            output = injectRootPanel.Replace(output, HttpUtility.JavaScriptStringEncode(parameters.rootPanel));
            output = injectToken.Replace(output, HttpUtility.JavaScriptStringEncode(parameters.token));
            
            // Example: an empty bg gives #333, and bg=fff gives #fff. The value is HTML-encoded
            // and gets a leading #.
            output = injectBackground.Replace(output, String.IsNullOrEmpty(parameters.bg) ? "#333" : "#" + HttpUtility.HtmlEncode(parameters.bg));

            string jsVersion = "1.0";
            // Timestamp of the base JS set. It is appended to that set's URL as version and
            // injected into JSVERSION, so the URL changes whenever the timestamp does.
            jsVersion = Utils.TimeStampForJsDll("base");
            output = injectBaseJs.Replace(output, "JsCache.axd?set=base&version="+jsVersion);
            
            output = injectOutputJs.Replace(output, "JsCache.axd?set=null");

            // admin output js
            output = injectAdminJs.Replace(output, "JsCache.axd?set=admin");

            output = injectJsVersion.Replace(output, jsVersion);

            // ajax verb to use on requests 
            // it gets set under app settings as ajaxverb
            string ajaxVerb = Utils.AppSetting("ajaxverb");
            // Falls back to POST when the ajaxverb app setting is missing or empty.
            if ( String.IsNullOrEmpty(ajaxVerb)  )
            {
                ajaxVerb = "POST";
            }
            output = injectAjaxVerb.Replace(output, ajaxVerb);

            // add custom parameters from the url
            // note the js.Replace is also cleaning up any comments if its null or zero length
            string args = Utils.GetArgParamsJS(context.Request);
            // A null argument string becomes empty, so the marker is still removed.
            if (args == null)
            {
                args = "";
            }
            output = injectCustomParams.Replace(output, args);

            // Title mode is always blanked.
            output = injectPageTitleMode.Replace(output, "");

            string stuffDatacontext = "";
            if (!String.IsNullOrEmpty(parameters.datacontextJSON))
            {
                // Passing true makes JavaScriptStringEncode wrap the JSON in double quotes, so
                // JSON.parse receives a string literal. Example: {"a":1} becomes var
                // datac=JSON.parse("{\"a\":1}");
                stuffDatacontext = "var datac=JSON.parse(" + HttpUtility.JavaScriptStringEncode(parameters.datacontextJSON, true) + ");";
            }
            output = injectDatacontext.Replace(output, stuffDatacontext);

            output = injectCssBundle.Replace(output, cssBundleUrl);
            output = injectCssMobileBundle.Replace(output, cssMobileBundleUrl);
            output = injectCssIeBundle.Replace(output, cssIeBundleUrl);

            string stuffOverrides = String.Empty;
            // A value of -1 or less means the dimension was not given. Example: width=800 and
            // height=-1 emit only var overridewidth=800;
            if (parameters.width > -1.0)
                stuffOverrides += "var overridewidth=" + parameters.width + ";";
            if (parameters.height > -1.0)
                stuffOverrides += "var overrideheight=" + parameters.height + ";";
            output = injectOverrides.Replace(output, stuffOverrides);

            // NullOutput is used here just to write the finished page, with the request state
            // attached.
            DashboardOutput dout = new NullOutput();
            dout.RequestState = rs;
            dout.WriteResponse(context, output, "text/html");
        }

        /// <summary>
        /// Stops at a breakpoint when the query string has break=yes or break=true, launching a
        /// debugger if none is attached.
        /// </summary>
        private void BreakIfRequested()
        {
            string breakParam = HttpContext.Current.Request.QueryString["break"];
            if (breakParam != null)
            {
                if ((breakParam == "yes") || (breakParam == "true"))
                {
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    else
                        Debugger.Launch();
                }
            }
        }


        /// <summary>
        /// Required by IHttpHandler; the async pipeline uses BeginProcessRequest and
        /// EndProcessRequest instead.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
        }
    }
}
