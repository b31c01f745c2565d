/*
 * Holds the shared helpers for the viewer handlers, most importantly a rotating list of rendering
 * servers built from the renderer app settings. Callers draw a server with GetRenderingServer and
 * take it out of rotation with TryDisableServer. Every read and write of the list is guarded by
 * serversMutex. QueryStringToParameters turns request values into a Parameters object.
 * GetArgParams, GetArgParamsJS and CleanParam pass only allow-listed request values on, filtered
 * through a regex. Parameters and RenderingServerUnavailableException are the plain types that go
 * with these helpers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Velrania.Rendering.Server;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    /// <summary>
    /// All members except ReadFileNoLock are static, and the static constructor fills the server
    /// queue before any of them runs.
    /// </summary>
    public class Utils
    {
		/// <summary>
		/// Port used when a renderer setting has no ":port" part.
		/// </summary>
		private const string DefaultRendererPort = "9000";
        private static object serversMutex = new object();
        /// <summary>
        /// The queue order is the rotation order; GetRenderingServer moves each server it inspects
        /// to the back.
        /// </summary>
        private static Queue<RenderingServer> Servers;

        static Utils()
        {   
            InitializeServerList();
        }

        /// <summary>
        /// If the wpfbase setting is missing, AppSetting gives an empty string, so the result is
        /// the base directory followed by a trailing backslash.
        /// </summary>
        public static string AppPath()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(appPath);

            return di.FullName + "\\" + AppSetting("wpfbase");
        }


        /// <summary>
        /// A missing key and an empty value both come back as string.Empty, never null.
        /// </summary>
        public static string AppSetting(string key)
        {
            string val = ConfigurationManager.AppSettings[key];

            if (string.IsNullOrEmpty(val))
                return string.Empty;

            return val;
        }

        /// <summary>
        /// A key that exists with an empty value returns string.Empty, not defaultValue; the
        /// default applies only when the key is absent.
        /// </summary>
        public static string AppSetting(string key, string defaultValue)
        {
            string[] settingsKeys = ConfigurationManager.AppSettings.AllKeys;

            if (settingsKeys.Contains(key))
                return AppSetting(key);

            return defaultValue;
        }

		/// <summary>
		/// The queue is replaced first and then refilled, so calling this again drops every server
		/// and its disabled state.
		/// </summary>
		public static void InitializeServerList()
		{
		    lock (serversMutex)
		    {
		        Servers = new Queue<RenderingServer>();
                   
		    }

			var appSettings = System.Configuration.ConfigurationManager.AppSettings;
			for (var i = 0; i < appSettings.Count; i++) {
				// Every key that starts with "renderer" (case-sensitive) becomes one server, named
				// after the key, in config order.
				if (appSettings.GetKey(i).ToString().StartsWith ("renderer")) {
				    var server = appSettings[i].ToString();
				    // For example "node1:9100" gives host "node1" and port 9100, while "node1"
				    // alone takes port 9000. A port part that is not a number makes int.Parse
				    // throw.
				    var split = server.Split (':');
				    var val = split [0];
				    var port = split.Length > 1 ? split [1] : DefaultRendererPort;
				    // The host part is resolved to an address once, here, rather than on every
				    // request.
				    var address = Lidgren.Network.NetUtility.Resolve (val);
				    var renderingServer = new RenderingServer () { 
				        Name = appSettings.GetKey (i).ToString (), 
				        Address = address, 
				        Port = int.Parse (port) 
				    };
				    lock(serversMutex) 
				    {
				        Servers.Enqueue(renderingServer);
				    }
				}
			}
		}
		
		/// <summary>
		/// Counts every queued server, disabled ones included.
		/// </summary>
		public static int ServerCount
		{
			get
			{
				int returnValue;
				lock (serversMutex)
				{
					returnValue = Servers.Count;
				}
				return returnValue;
			}
		}

        /// <summary>
        /// Round-robin pick: rotates the queue at most once around and returns the first enabled
        /// server, which by then sits at the back. With A (disabled), B, C, the call moves A and
        /// then B to the back and returns B; the next call starts at C. It returns null when the
        /// queue is empty or every server is disabled.
        /// </summary>
        public static RenderingServer GetRenderingServer()
        {
           	lock(serversMutex) 
           	{
            	var currentIndex = Servers.Count;
            	while (currentIndex-- > 0)
            	{
            	    var server = Servers.Dequeue();
            	    Servers.Enqueue(server);
            	    if (!server.IsDisabled)
            	        return server;
            	}
           	}
            return null;  // no server was available.
        }

		/// <summary>
		/// Servers not in the queue are always disabled. A queued server is disabled only while at
		/// least one other enabled server would remain. With A and B enabled, disabling A works,
		/// but a later call for B leaves it enabled because it is the last one.
		/// </summary>
		public static void TryDisableServer(RenderingServer server)
		{
		    // Checked before taking the lock, so repeat calls for an already disabled server
		    // return at once.
		    if (server.IsDisabled) 
		        return;

            lock (serversMutex)
            {
                if (!Servers.Contains(server) || Servers.Count(rs => !rs.IsDisabled) > 1)
                {
                    server.Disable();
                }
            }
		}

        /// <summary>
        /// Reads the Windows product name from the registry, giving "unknown" when the value is
        /// absent.
        /// </summary>
        public static string GetPlatform()
        {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion", @"ProductName", "unknown").ToString();
        }

        #region NEW
        
        /// <summary>
        /// Every field that is not supplied keeps the default from the Parameters initializers.
        /// deliveryMode, admin, color and ajaxVerb are never set here.
        /// </summary>
        public static Parameters QueryStringToParameters(HttpRequest request)
        {
            var result = new Parameters();

            // request.Params merges query string, form, cookie and server variables. Any key
            // containing a dot is taken as a filter.
            var filterKeys = request.Params.AllKeys.Where(k => k != null && k.Contains("."));
            foreach (var key in filterKeys)
            {
                // Keys and values are URL-decoded. Two keys that decode to the same text make
                // Dictionary.Add throw.
                result.filters.Add(HttpUtility.UrlDecode(key), HttpUtility.UrlDecode(request.Params[key]));
            }

            if (!string.IsNullOrEmpty(request["width"]))
            {
                // double.Parse throws on a non-numeric value. When the value is absent, width
                // stays -1.
                result.width = double.Parse(request["width"]);
            }

            if (!string.IsNullOrEmpty(request["height"]))
            {
                result.height = double.Parse(request["height"]);
            }

            if (!string.IsNullOrEmpty(request["output"]))
            {
                result.output = request["output"];
            }

            if (!string.IsNullOrEmpty(request["ignoredevice"]))
            {
                result.ignoredevice = bool.Parse(request["ignoredevice"]);
            }

			// Any non-empty value, even "false", turns firstLoad on.
			if (!string.IsNullOrEmpty(request["firstload"])) 
			{
				result.firstLoad = true;
			}

           	result.output = "";
            if (!string.IsNullOrEmpty(request["output"]))
            {
                result.output = request["output"];
            }

            if (!string.IsNullOrEmpty(request["device"]))
            {
                result.device = request["device"];
            }

            if (!string.IsNullOrEmpty(request["ignoredevice"]))
            {
                result.ignoredevice = bool.Parse(request["ignoredevice"]);
            }

            if (!string.IsNullOrEmpty(request["culture"]))
            {
                result.cultureName = request["culture"];
            }

            if (!string.IsNullOrEmpty(request["xaml"]))
            {
                result.xamlFile = request["xaml"].ToLower();
            }
            
            if (!string.IsNullOrEmpty(request["layout"]))
            {
                Layout l = Layout.dashboard;
                // Name matching ignores case. On an unparsable name TryParse writes the zero value
                // of Layout into l, replacing the dashboard start value.
                Enum.TryParse(request["layout"].ToLower(), true, out l);
                result.layout = l;
            }
            
            if (!string.IsNullOrEmpty(request["bg"]))
            {
                result.bg = request["bg"];
            }

            // "token" wins when both token keys are present.
            if (!string.IsNullOrEmpty(request["token"]))
            {
                result.token = request["token"];
            }
            else if (!string.IsNullOrEmpty(request["VELRANIA_AUTH_TOKEN"]))
            {
                result.token = request["VELRANIA_AUTH_TOKEN"];
            }
            
            if (!string.IsNullOrEmpty(request["datacontext"]))
            {
                result.datacontextJSON = request["datacontext"];
            }

            if (!string.IsNullOrEmpty(request["command"]))
            {
                result.command = request["command"];
            }
            
            if (!string.IsNullOrEmpty(request["commandparam"]))
            {
                result.commandparam = request["commandparam"];
            }
            
            if (!string.IsNullOrEmpty(request["canvas"]))
            {
                // Only "true" in any casing gives true; any other non-empty value gives false, and
                // an absent value keeps the default true.
                result.canvas = request["canvas"].ToLower() == "true";
            }

            if (!string.IsNullOrEmpty(request["dpr"]))
            {
                Double dpr = 1.0;
                // An unparsable dpr becomes 0, because TryParse overwrites the 1.0 start value on
                // failure.
                Double.TryParse(request["dpr"], out dpr);
                result.devicePixelRatio = dpr;
            }

            if (!string.IsNullOrEmpty(request["nojs"]))
            {
                result.nojs = true;
            }

            if (!string.IsNullOrEmpty(request["rootpanel"]))
            {
                result.rootPanel = request["rootpanel"];
            }

            if (!string.IsNullOrEmpty(request["restquery"]))
            {
                result.restQuery = request["restquery"];
            }

            result.loadPartial = false;
            if (!string.IsNullOrEmpty(request["loadpartial"]))
            {
                result.loadPartial = true;
                if (!string.IsNullOrEmpty(request["scale"]))
                {
                    result.scale = Convert.ToDouble(request["scale"]);
                }
            }

            if (!string.IsNullOrEmpty(request["metacommand"]))
            {
                result.metacommand = request["metacommand"];
            }
            
            return result;
        }

        /// <summary>
        /// Returns null when the setting is empty; otherwise a plain comma split with no trimming,
        /// so "a, b" yields "a" and " b".
        /// </summary>
        public static string[] GetExtraWpfArgs()
        {
            if (string.IsNullOrEmpty(Utils.AppSetting("extrawpfargs")))
                return null;

            return Utils.AppSetting("extrawpfargs").Split(',');
        }

        /// <summary>
        /// Builds "name=value" pairs joined by commas for the names listed in argparamfromquery.
        /// With the setting "a,b" and only a=x in the request, the result is "a=x". Returns null
        /// when the setting is empty and an empty string when no listed name has a value. Values
        /// pass through CleanParam; names are used as written.
        /// </summary>
        public static string GetArgParams(HttpRequest request)
        {
            StringBuilder sb = new StringBuilder();

            var allowedSettings = AppSetting("argparamfromquery");
            if (string.IsNullOrEmpty(allowedSettings))
                return null;

            var allowedParams = allowedSettings.Split(',');

            if (allowedParams == null)
                return null;

            if (allowedParams.Length > 0)
            {
                foreach (var param in allowedParams)
                {
                    var val = request[param];
                    if (!string.IsNullOrEmpty(val))
                    {
                        sb.Append(param);
                        sb.Append("=");
                        sb.Append(CleanParam(request[param]));
                        sb.Append(",");

                    }
                }

                // Trims the single trailing comma left by the loop.
                if (sb.ToString().EndsWith(","))
                    sb.Remove(sb.Length - 1, 1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes every match of the restriction regex, or replaces it with argsreplaceformat when
        /// that setting is given. With the default pattern and replacement, "a&lt;b&gt;;c" becomes
        /// "abc". The regex is rebuilt on every call, so setting changes apply at once.
        /// </summary>
        public static string CleanParam(string param)
        {
            string restrictRegex = defaultRestrict;
            if (!string.IsNullOrEmpty(AppSetting("argsrestrictregex")))
                restrictRegex = AppSetting("argsrestrictregex");

            string replaceWith = defaultReplace;
            if (!string.IsNullOrEmpty(AppSetting("argsreplaceformat")))
                replaceWith = AppSetting("argsreplaceformat");

            var reg = new Regex(restrictRegex, RegexOptions.Singleline);
            return reg.Replace(param, replaceWith);
        }

        /// <summary>
        /// Emits one JavaScript statement per non-empty value, such as params["a.b"]="x"; for every
        /// allow-listed name and every request key containing a dot. Names and cleaned values are
        /// JavaScript-string-encoded. A name that is both allow-listed and dotted is written twice.
        /// Returns null only when there are no candidate names, and an empty string when none has a
        /// value.
        /// </summary>
        public static string GetArgParamsJS(HttpRequest request)
        {
            var allowedParams = new string[0];

            var allowedSettings = AppSetting("argparamfromquery");
            if (!string.IsNullOrEmpty(allowedSettings))
            {
                allowedParams = allowedParams.Concat(allowedSettings.Split(',')).ToArray();
            }
            allowedParams = allowedParams.Concat(request.Params.AllKeys.Where(key => key != null && key.Contains("."))).ToArray();

            if (allowedParams.Length == 0)
                return null;

            var sb = new StringBuilder();
            foreach (var param in allowedParams)
            {
                var val = request[param];

                if (!string.IsNullOrEmpty(val)) 
                {
                    sb.Append("params[\"");
                    sb.Append(HttpUtility.JavaScriptStringEncode(param));
                    sb.Append("\"]=\"");
                    sb.Append(HttpUtility.JavaScriptStringEncode(CleanParam(request[param])));
                    sb.AppendLine("\";");

                }
            }

            return sb.ToString();
        }
        #region Nolock

        /// <summary>
        /// An instance method, unlike the rest of the class. It rebuilds the text line by line, so
        /// every line ending becomes Environment.NewLine and the result ends with one.
        /// </summary>
        public string ReadFileNoLock(string filename)
        {
            StringBuilder sb = new StringBuilder();
            using (System.IO.FileStream filestream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (System.IO.StreamReader sr = new System.IO.StreamReader(filestream))
            {
                while (sr.Peek() >= 0)
                {
                    sb.AppendLine(sr.ReadLine());
                }

                sr.Close();
            }

            return sb.ToString();
        }
        #endregion

        #endregion

        /// <summary>
        /// Matching ignores case. Unknown values fall back to Image, as in "HTML5" giving HTML5 but
        /// "pdf" giving Image. A null output throws on ToLower.
        /// </summary>
        public static DeliveryMode GetDeliveryModeFromString(string output)
        {
            switch (output.ToLower())
            {
                case "html5":
                    return DeliveryMode.HTML5;

                case "image":
                    return DeliveryMode.Image;

                case "imageraw":
                    return DeliveryMode.ImageRaw;

				case "rest":
					return DeliveryMode.REST;

                default:
                    return DeliveryMode.Image;
            }
        }

        /// <summary>
        /// For the editions base, html and html5, returns the last-write ticks of that edition's
        /// assembly as a string, so it changes whenever the file is replaced. Any other edition
        /// returns the jsversion setting, or "1.0" when that is empty.
        /// </summary>
        public static string TimeStampForJsDll(string edition)
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            System.IO.FileInfo fi;

            switch (edition.ToLower())
            {
                case "base": 
                    fi = new System.IO.FileInfo(System.IO.Path.Combine(appPath, "bin", "Velrania.Rendering.Server.dll"));
					return fi.LastWriteTime.Ticks.ToString();

                case "html": 
                    fi = new System.IO.FileInfo(appPath + "\\" + AppSetting("wpfbase") + "\\ComponentArt.Html.DataVisualization.dll");
					return fi.LastWriteTime.Ticks.ToString();

                case "html5":
                    fi = new System.IO.FileInfo(appPath + "\\" + AppSetting("wpfbase") + "\\ComponentArt.Html5.DataVisualization.dll");
					return fi.LastWriteTime.Ticks.ToString();

            }

            string val = "1.0";
			if (!string.IsNullOrEmpty(Utils.AppSetting("jsversion")))
			{
				val = Utils.AppSetting("jsversion");
			}
            return val;

        }
		
		/// <summary>
		/// Scheme, authority and application path with a trailing slash added when needed: an
		/// application path of "/viewer" gives ".../viewer/", and the root path "/" stays as is.
		/// Any exception, such as no current HttpContext, yields an empty string.
		/// </summary>
		public static string BASE_URI 
		{
			get 
			{
				try 
				{
					string uri = HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.Url.Authority + HttpContext.Current.Request.ApplicationPath;
					if (!uri.EndsWith("/")) 
					{
						uri += "/";
					}
					return uri;
				} 
				catch 
				{
				
				}
				return string.Empty;
			}
		}
        /// <summary>
        /// The default pattern matches any character other than letters, digits, space and = :
        /// &amp; ? / - . _ # %, so CleanParam removes these.
        /// </summary>
        private static string defaultRestrict = "[^a-zA-Z0-9 =:&\\?\\/\\-\\._#%]";
        private static string defaultReplace = string.Empty;
    }

    /// <summary>
    /// Mutable options bag filled by QueryStringToParameters and passed to the output classes.
    /// </summary>
    public class Parameters
    {

		public Layout layout;
        public bool loadPartial;

		public bool firstLoad;
        public double scale;

        public bool ignoredevice;

        public bool admin;
        public bool nojs;

        /// <summary>
        /// -1 marks a width or height that the request did not supply.
        /// </summary>
        public double width = -1;
        public double height = -1;

        public string xamlFile = string.Empty;
        public string token = string.Empty;
        public string cultureName = string.Empty;
        public string color = string.Empty;
        public string bg = string.Empty;
        public string datacontextJSON = string.Empty;
        public string command = string.Empty;
        public string commandparam = string.Empty;
        public string metacommand = string.Empty;
        public string device = string.Empty;
        public string output = string.Empty;

        public DeliveryMode deliveryMode = DeliveryMode.Image;

        /// <summary>
        /// Filter names, taken from dotted request keys, mapped to their decoded values.
        /// </summary>
        public Dictionary<string, string> filters = new Dictionary<string, string>();

        public bool canvas = true;
        public double devicePixelRatio = 1.0;

        public string rootPanel = string.Empty;

        public string restQuery = string.Empty;

        public string ajaxVerb = string.Empty;
    }

    public class RenderingServerUnavailableException : Exception 
    {
        public RenderingServerUnavailableException() { }

        public RenderingServerUnavailableException(string message) : base(message) { }

        public RenderingServerUnavailableException(string message, Exception innerException) : base(message, innerException) { }
    }

}
