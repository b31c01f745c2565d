/*
 * Serves a named set of JavaScript files, chosen by the "set" request value, as one response body.
 * The files are read from the ".g.resources" of an assembly loaded for reflection only. Each body
 * is built once per set and compression choice, then kept in a static dictionary for the life of
 * the process. Responses are gzip-compressed when the client accepts it and marked publicly
 * cacheable for 30 days.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using System.Web;

namespace Velrania.Rendering.Server
{
    public class JsCache :  IHttpHandler
    {
        private const string jqVersion = "1.9.1";
        private const bool DoGZip = true;
        /// <summary>
        /// Used for both the Expires header and max-age.
        /// </summary>
        private static readonly TimeSpan CACHE_DURATION = TimeSpan.FromDays(30);
        private static readonly object mutex = new object();
        /// <summary>
        /// Keyed by GetCacheKey; each entry is a finished response body, gzip-compressed or plain.
        /// </summary>
        private static readonly IDictionary<string, byte[]> cache = new ConcurrentDictionary<string, byte[]>();
        private static Assembly html5Assembly = null;
        private static Assembly serverAssembly = null;

        /// <summary>
        /// The order here is the order in the bundle, so files that depend on jQuery come after it.
        /// </summary>
        private static string[] BaseJavascript = new string[]{ 
            "jquery-1.9.1.js", 
            "jquery-migrate-1.1.1.js", 
            "jquery.json-2.2.js", 
            "jquery.jqplugin.js",
            "jquery.center.js",
            "jquery-plugins.js",
            "plugins.js",
            "date.js",
            "mdetect.js",
            "modernizr.js",
            "response.js",
            "dashboard-utils.js" 
        };

        private static string[] Html5Javascript = new string[] { 
            "charting.js",
            "common.js", 
            "componentart.html5.datavisualization.controls.js", 
            "velrania.js",
            "velrania.dashboard.js",
            "velrania.controls.datagrid.js",
            "velrania.controls.deltaarrow.js",
            "velrania.controls.deltaforeground.js",
            "velrania.controls.microchart.js",
            "velrania.controls.number.js",
            "velrania.controls.panel.js",
            "velrania.controls.progressbar.js",
            "velrania.controls.scorecard.js",
            "velrania.controls.scrollbar.js",
            "velrania.controls.datagridscrollbar.js",
            "velrania.controls.treelist.js",
            "drillthrough.js",
            "gauges.js",
            "mapping.js",
            "timenavigator.js",
            "timenavigator.gallery.js",
            "treemap.js"
        };

        public bool IsReusable
        {
            get { return true; }
        }
        
        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            // An unknown or missing set produces an empty body, because GetFileNamesForSet returns
            // no names for it.
            var set = request["set"] ?? string.Empty;
            if (GetFileNamesForSet(set).Length == 0)
                set = string.Empty;
            var sendGZippedAssets = CanGZip(context.Request);

            var cacheKey = GetCacheKey(set, sendGZippedAssets);
            // Double-checked so the usual hit path takes no lock, while a body is built only once
            // per key. Building also lazily sets the assembly fields, and that happens only under
            // mutex.
            if (!cache.ContainsKey(cacheKey))
            {
                lock (mutex)
                {
                    if (!cache.ContainsKey(cacheKey))
                    {
                        cache[cacheKey] = GetResponseBytes(set, sendGZippedAssets);
                    }
                }
            }
            
            const string contentType = "application/javascript";
            WriteBytes(context, cache[cacheKey], contentType, sendGZippedAssets);
        }

        /// <summary>
        /// Writes every file of the set, in list order, through a GZipStream when compression is
        /// wanted.
        /// </summary>
        private static byte[] GetResponseBytes(string setName, bool isCompressed)
        {
            using (var stream = new MemoryStream(5000))
            using (var streamToUse = isCompressed ? new GZipStream(stream, CompressionMode.Compress) : (Stream)stream)
            {
                var asm = GetAssemblyForSet(setName);
                var fileNames = GetFileNamesForSet(setName);
                foreach (var fileName in fileNames)
                {
                    var bytes = GetResourceBytes(asm, fileName);
                    streamToUse.Write(bytes, 0, bytes.Length);
                }

                // Closing the GZipStream flushes the final compressed block and footer into the
                // MemoryStream. ToArray still works on the closed MemoryStream, so it must come
                // after Close.
                streamToUse.Close();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// "admin" and "base" share the server assembly, loaded from the bin folder; "html" and
        /// "html5" share the Html5 assembly loaded by name. Both are kept in static fields after
        /// the first load.
        /// </summary>
        private static Assembly GetAssemblyForSet(string setName)
        {
            switch (setName)
            {
                case "admin":
                case "base":
                    {
                        if (serverAssembly == null)
                        {
                            serverAssembly = Assembly.ReflectionOnlyLoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "Velrania.Rendering.Server.dll"));
                        }
                        return serverAssembly;
                    }
                case "html":
                case "html5":
                    {
                        if (html5Assembly == null)
                        {
                            html5Assembly = Assembly.ReflectionOnlyLoad("Velrania.Rendering.Html5");
                        }
                        return html5Assembly;
                    }
            }

            return null;
        }

        private static string[] GetFileNamesForSet(string setName)
        {
            switch (setName)
            {
                case "admin":
                    {
                        // Built from jqVersion, so it uses the same jQuery file as the base set.
                        var adminList = "jquery-" + jqVersion + ".js,jquery.json-2.2.js,jquery.center.js,jquery.xml.js,date.js";
                        return adminList.Split(',');
                    }
                case "base":
                    return BaseJavascript;
                case "html5":
                    return Html5Javascript;
                case "html":
                    return Html5Javascript;
            }

            return new string[] { };
        }

        /// <summary>
        /// Looks each file up as "javascript/" + name inside every ".g.resources" resource of the
        /// assembly.
        /// </summary>
        private static byte[] GetResourceBytes(Assembly asm, string rsrcName)
        {
            byte[] bytes = null;

            var rsrcNames = asm.GetManifestResourceNames();
            foreach (var rsrc in rsrcNames)
            {
                if (rsrc.EndsWith(".g.resources"))
                {
                    using (var stream = asm.GetManifestResourceStream(rsrc))
                    using (var rsrcReader = new ResourceReader(stream))
                    {
                        string type;
                        rsrcReader.GetResourceData("javascript/" + rsrcName, out type, out bytes);
                    }
                }
            }
            // The first four bytes of each file are replaced by two spaces and a CR LF, so every
            // file in the concatenated body starts after a line break.
            bytes[0] = (byte)' ';
            bytes[1] = (byte)' ';
            bytes[2] = (byte)'\r';
            bytes[3] = (byte)'\n';

            return bytes;
        }

        private static void WriteBytes(HttpContext context, byte[] bytes, string contentType, bool isCompressed)
        {
            var response = context.Response;

            // The length is that of the stored bytes, so it is the compressed size when gzip is
            // used.
            response.AppendHeader("Content-Length", bytes.Length.ToString());
            response.ContentType = contentType;
            if (isCompressed)
                response.AppendHeader("Content-Encoding", "gzip");

            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Cache.VaryByHeaders["Accept-Encoding"] = true;
            context.Response.Cache.SetExpires(DateTime.Now.Add(CACHE_DURATION));
            context.Response.Cache.SetMaxAge(CACHE_DURATION);
            context.Response.Cache.AppendCacheExtension("must-revalidate, proxy-revalidate");

            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Flush();
        }

        /// <summary>
        /// True when Accept-Encoding contains the substring gzip.
        /// </summary>
        private static bool CanGZip(HttpRequest request)
        {
            var acceptEncoding = request.Headers["Accept-Encoding"];
            return !string.IsNullOrEmpty(acceptEncoding) &&
                   acceptEncoding.Contains("gzip");
        }

        /// <summary>
        /// For example, set "base" with compression gives "HttpCombiner/base/True".
        /// </summary>
        private static string GetCacheKey(string setName, bool isCompressed)
        {
            return string.Format("HttpCombiner/{0}/{1}", setName, isCompressed);
        }
    }
}
