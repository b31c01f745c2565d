using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Velrania.Server.Service.Tests
{
    // A copy of a web app's folder with its Web.config pointed at the core server's store, instance
    // and key, served by xsp4 (the stand-in: see the README) on a port of its own until disposed.
    public class HostedApp : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "velrania-app-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        // folder is the app's folder in the repository; content its folders copied beside bin;
        // settings the appSettings changed; configure any other change to the Web.config.
        public HostedApp(CoreServer server, string folder, string[] content, int port, string vpath, IDictionary<string, string> settings, Action<XDocument> configure = null)
        {
            var app = Path.Combine(Root, folder);
            foreach (var file in new[] { "Global.asax", "Web.config" }.Select(x => Path.Combine(app, x))
                .Concat(new[] { "bin" }.Concat(content).SelectMany(x => Directory.GetFiles(Path.Combine(app, x), "*", SearchOption.AllDirectories))))
            {
                var target = Path.Combine(Dir, file.Substring(app.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var configfile = Path.Combine(Dir, "Web.config");
            var config = XDocument.Load(configfile);
            settings["instanceid"] = Velrania.Server.Core.Util.SettingsUtil.INSTANCE_ID;
            settings["db_encryption_key"] = System.Configuration.ConfigurationManager.AppSettings["db_encryption_key"];
            foreach (var setting in settings)
                config.Descendants("add").Single(x => (string)x.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            config.Descendants("add").Single(x => (string)x.Attribute("name") == "velraniaserver").SetAttributeValue("connectionString", "Url=" + server.Url);
            if (configure != null)
                configure(config);
            config.Save(configfile);

            var xsp = Path.Combine(Root, "stubs", "xsp4", "bin", "Release", "xsp4.exe");
            var start = new ProcessStartInfo("mono", "\"" + xsp + "\" --address 127.0.0.1 --port " + port + " --applications \"" + vpath + ":" + Dir + "\" --nonstop") { UseShellExecute = false };
            // The home whose Mono store trusts the CA of .ci/run's TLS redis-server.
            if (Environment.GetEnvironmentVariable("REDIS_TLS_HOME") != null)
                start.EnvironmentVariables["HOME"] = Environment.GetEnvironmentVariable("REDIS_TLS_HOME");
            _process = Process.Start(start);
        }

        // The answer to a request whatever its status, or null when none came.
        public static HttpWebResponse Answer(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                return e.Response as HttpWebResponse;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit(10000);
            Directory.Delete(Dir, true);
        }
    }
}
