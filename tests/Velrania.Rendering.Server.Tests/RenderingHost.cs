/*
 * Starts the rendering test environment once for the "rendering" collection: the core server from
 * the base class, then the rendering service from a rewritten copy of its release folder, then
 * xsp4 hosting two copies of the rendering web app. One copy points at the service's socket port
 * and the other at a port where nothing listens. The order matters: the service config must name
 * the base server's Url before the service starts, and the web app starts only after the service
 * has printed its start line. Tests reach the apps through the static Get and Text helpers.
 * Dispose ends both processes, then the base, then deletes the three temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Velrania.Server.Service.Tests;
using Xunit;

namespace Velrania.Rendering.Server.Tests
{
    // The core server over HTTP, the rendering service started from a copy of its output
    // folder with /console against that store, and the rendering server under the xsp4 host,
    // whose renderer setting points at the service. Both are started once and ended by process id.
    public class RenderingHost : CoreServer, IDisposable
    {
        /// <summary>
        /// Must match the --port given to xsp4 below; Get prefixes every path with it, trailing
        /// slash included.
        /// </summary>
        public const string Web = "http://127.0.0.1:9014/";
        /// <summary>
        /// Written both into the service's SocketPort setting and into the main app's renderer1
        /// value so the two agree; SocketPort + 8, that is 9149, is what the /nosvc copy names.
        /// </summary>
        public const int SocketPort = 9141;
        /// <summary>
        /// Field initializers run before the constructor body, so each GUID-named folder already
        /// exists when Copy writes into it.
        /// </summary>
        public readonly string ServiceDir = NewDir("service");
        public readonly string AppDir = NewDir("app");
        public readonly string NoServiceDir = NewDir("nosvc");
        /// <summary>
        /// Filled from the output callback on another thread, so every read and write locks on it.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _service;
        private readonly Process _web;

        public RenderingHost() : base(true)
        {
            // For a base directory such as tests/<project>/bin/Release/, four ".." steps reach the
            // folder that holds the service, server and stubs projects.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            Copy(Path.Combine(root, "Velrania.Rendering.Service", "bin", "Release"), ServiceDir);
            var configfile = Path.Combine(ServiceDir, "Velrania.Rendering.Service.exe.config");
            var config = XDocument.Load(configfile);
            // Sets the value attribute of the one add element with that key; Single throws if the
            // key is missing or repeated, so a changed config stops the fixture at once.
            Action<string, string> add = (key, value) => config.Descendants("add").Single(x => (string)x.Attribute("key") == key).SetAttributeValue("value", value);
            // Replaces the text of the value child of the one setting element with that name.
            Action<string, string> setting = (name, value) => config.Descendants("setting").Single(x => (string)x.Attribute("name") == name).Element("value").Value = value;
            add("instanceid", System.Configuration.ConfigurationManager.AppSettings["instanceid"]);
            add("db_encryption_key", System.Configuration.ConfigurationManager.AppSettings["db_encryption_key"]);
            // The service's velraniaserver connection string gets the Url of the core server that
            // the base constructor started.
            config.Descendants("add").Single(x => (string)x.Attribute("name") == "velraniaserver").SetAttributeValue("connectionString", "Url=" + Url);
            setting("SocketPort", SocketPort.ToString());
            // taskkill.exe is Windows'; the WPF viewer cannot start here, so the pool has no viewer
            // and a queued request waits for one until MaxSecondsInQueue.
            setting("KillZombiesAtStart", "False");
            setting("ProcessPoolSize", "0");
            // Two seconds is the figure the queue test expects, both in its error text and in its
            // elapsed-time check.
            setting("MaxSecondsInQueue", "2");
            setting("DashboardViewerPath", ServiceDir + "/");
            config.Save(configfile);
            // script (-q quiet, -f flush after each write, -e return the child's exit code, -c run
            // this command) runs mono under a pseudo-terminal and writes its transcript to
            // /dev/null; the child's output comes back through the redirected stdout.
            _service = Process.Start(new ProcessStartInfo("script", "-qfec \"mono Velrania.Rendering.Service.exe /console\" /dev/null")
            {
                WorkingDirectory = ServiceDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // e.Data is null at end of stream, and AppendLine(null) then just adds a newline.
            _service.OutputDataReceived += (o, e) => { lock (_output) _output.AppendLine(e.Data); };
            _service.BeginOutputReadLine();
            // The result of WaitFor is not checked, so construction goes on after 120 seconds
            // whether or not the line appeared.
            WaitFor(() => Output.Contains("Service Started..."), 120);

            var app = Path.Combine(root, "Velrania.Rendering.Server");
            // The hosted app is only these four folders plus Global.asax and the rewritten
            // Web.config.
            foreach (var part in new[] { "bin", "templates", "scripts", "assets" })
                Copy(Path.Combine(app, part), Path.Combine(AppDir, part));
            File.Copy(Path.Combine(app, "Global.asax"), Path.Combine(AppDir, "Global.asax"));
            var web = XDocument.Load(Path.Combine(app, "Web.config"));
            web.Descendants("add").Single(x => (string)x.Attribute("key") == "renderer1").SetAttributeValue("value", "127.0.0.1:" + SocketPort);
            web.Save(Path.Combine(AppDir, "Web.config"));
            // The same app at /nosvc, its renderer setting naming a port where no service listens.
            Copy(AppDir, NoServiceDir);
            web.Descendants("add").Single(x => (string)x.Attribute("key") == "renderer1").SetAttributeValue("value", "127.0.0.1:" + (SocketPort + 8));
            web.Save(Path.Combine(NoServiceDir, "Web.config"));
            var xsp = Path.Combine(root, "stubs", "xsp4", "bin", "Release", "xsp4.exe");
            // One xsp4 process serves both apps: / maps to AppDir and /nosvc to NoServiceDir.
            _web = Process.Start(new ProcessStartInfo("mono", "\"" + xsp + "\" --address 127.0.0.1 --port 9014 --applications \"/:" + AppDir + ",/nosvc:" + NoServiceDir + "\" --nonstop") { UseShellExecute = false });
            // Up once a known script set is served (an unknown set answers 500 under Mono).
            WaitFor(() => { using (var answer = Get("JsCache.axd?set=base")) return answer.StatusCode == HttpStatusCode.OK; }, 60);
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public static HttpWebResponse Get(string path, string acceptencoding = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Web + path);
            request.Timeout = 120000;
            if (acceptencoding != null)
                request.Headers["Accept-Encoding"] = acceptencoding;
            return HostedApp.Answer(request);
        }

        /// <summary>
        /// Disposes the response, so each response can be read only once.
        /// </summary>
        public static string Text(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private static string NewDir(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "velrania-rendering-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each file's path relative to from is found by cutting off from plus one separator
        /// character, so from must not end with a separator; empty folders are not copied.
        /// </summary>
        private static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Polls every 100 ms, seconds * 10 times; for example 60 gives 600 tries, about a minute.
        /// An exception such as a refused connection counts as not yet.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var i = 0; i < seconds * 10; i++, Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        // script runs the service as its child: both are ended by their ids.
        public static void Kill(Process process)
        {
            if (process == null || process.HasExited)
                return;
            // pkill -P kills the children of the given process id, here mono under script, before
            // script itself is killed.
            Process.Start("pkill", "-KILL -P " + process.Id).WaitForExit();
            process.Kill();
            process.WaitForExit(10000);
        }

        /// <summary>
        /// Hides the base Dispose; the class re-lists IDisposable, so xunit's disposal calls this
        /// one. Deleting a folder that still holds an open file is skipped rather than failing.
        /// </summary>
        public new void Dispose()
        {
            Kill(_web);
            Kill(_service);
            base.Dispose();
            foreach (var dir in new[] { ServiceDir, AppDir, NoServiceDir })
                try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every test class marked [Collection("rendering")] shares this one RenderingHost.
    /// </summary>
    [CollectionDefinition("rendering")]
    public class RenderingCollection : ICollectionFixture<RenderingHost>
    {
    }
}
