/*
 * Runs the data service executable as a separate process against one shared core server and checks
 * its scheduler from outside through the store. Each test instance copies the built output to its
 * own temp folder and rewrites the config to reach the server. Start launches the process with
 * redirected input and output, and Stop sends Escape and waits for exit. Dispose kills any process
 * still alive and deletes the folder. Output is gathered on a background thread into a locked
 * buffer that the polling helper reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Autofac;
using Velrania.Server.Core;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Service.Tests;
using Xunit;

namespace Velrania.Server.DataService.Tests
{
    public class HttpCoreServer : CoreServer
    {
        /// <summary>
        /// Parameterless, so xUnit can build it as a collection fixture; it only fixes the base
        /// constructor's argument.
        /// </summary>
        public HttpCoreServer() : base(true)
        {
        }
    }

    /// <summary>
    /// The name must match the Collection attribute below. Tests in the collection share one
    /// HttpCoreServer and run one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("core server over http")]
    public class HttpCoreServerCollection : ICollectionFixture<HttpCoreServer>
    {
    }

    // Starts Velrania.Server.DataService.exe as its users do, from a copy of its output folder,
    // against the shared core server's store and API. /console waits for Escape on a terminal,
    // which script gives it.
    [Collection("core server over http")]
    public class DataServiceTests : IDisposable
    {
        private readonly CoreServer _server;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "velrania-data-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public DataServiceTests(HttpCoreServer server)
        {
            _server = server;
            // Goes four levels up from the test's base directory, then into the service project's
            // Release output, which must already be built.
            var output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "Velrania.Server.DataService", "bin", "Release"));
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // The relative path is the file path minus the output prefix and its separator,
                // placed under the temp folder.
                var target = Path.Combine(_dir, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var configfile = Path.Combine(_dir, "Velrania.Server.DataService.exe.config");
            var config = XDocument.Load(configfile);
            // Each key must appear exactly once among the add elements, or Single throws. The
            // encryption key is copied from the test host's own settings. A 500 sleep and a single
            // concurrent update keep the scheduler quick and sequential.
            Action<string, string> set = (key, value) => config.Descendants("add").Single(x => (string)x.Attribute("key") == key).SetAttributeValue("value", value);
            set("db_encryption_key", System.Configuration.ConfigurationManager.AppSettings["db_encryption_key"]);
            set("sleepduration", "500");
            set("maxconcurrentupdates", "1");
            // The velraniaserver connection string is replaced by the shared server's URL.
            config.Descendants("add").Single(x => (string)x.Attribute("name") == "velraniaserver").SetAttributeValue("connectionString", "Url=" + _server.Url);
            config.Save(configfile);
        }

        private void Start()
        {
            // script runs the command under a pseudo-terminal and discards its transcript. Its
            // flags: -q quiet, -f flush output at once, -e pass on the child's exit code (which
            // the exit code assertion relies on), -c the command.
            _process = Process.Start(new ProcessStartInfo("script", "-qfec \"mono Velrania.Server.DataService.exe /console\" /dev/null")
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The handler runs on another thread, hence the lock; the null that ends the stream is
            // appended as an empty line.
            _process.OutputDataReceived += (o, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // Allows up to 60 seconds for the prompt, and the collected output becomes the failure
            // message.
            Assert.True(WaitFor(() => Output.Contains("Press [ESC] to shutdown."), 60), Output);
        }

        // The console may set up its terminal after the prompt and drop a key sent before, so
        // Escape is sent until the service says it stops. Under Mono a process that has used the
        // store's HTTP client may then hang on its way out (README); Dispose ends it.
        private bool Stop()
        {
            // Makes up to 30 tries, each waiting one second for the stop message before sending
            // Escape again, then allows up to 30 seconds for exit.
            for (var i = 0; i < 30 && !Output.Contains("Stopping Velrania Data Service..."); i++)
            {
                _process.StandardInput.Write("\u001b");
                _process.StandardInput.Flush();
                WaitFor(() => Output.Contains("Stopping Velrania Data Service..."), 1);
            }
            return _process.WaitForExit(30000);
        }

        private string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks the condition ten times a second, sleeping after each miss, for seconds times
            // 10 checks; 1 second gives 10 checks.
            for (var i = 0; i < seconds * 10; i++, Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        public void Dispose()
        {
            // _process is null when Start was never reached; a live process is killed before its
            // folder is deleted.
            if (_process != null && !_process.HasExited)
                _process.Kill();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ConsoleStartRunsTheSchedulerUntilEscape()
        {
            Start();

            Assert.True(Stop(), Output);
            Assert.Contains("Starting Velrania Data Service...", Output);
            Assert.Contains("Stopping Velrania Data Service...", Output);
            // Through script -e this is the service's own exit code.
            Assert.True(_process.ExitCode == 0, _process.ExitCode + " " + Output);
        }

        private DataView StoreView(string hub, string connection, string name, int dueinminutes)
        {
            // Due dueinminutes from now, so a negative value is already overdue; the hourly
            // crontab sets the next run after a refresh.
            var view = new DataView { Name = name, DataType = "Odbc", HubId = hub, DataConnectionId = connection, IsActive = true, NextRunTime = DateTime.UtcNow.AddMinutes(dueinminutes), Crontab = "0 * * * *", Properties = new Dictionary<string, string> { { "CommandText", "select region, amount from sales order by amount" } }, Guid = Guid.NewGuid().ToString() };
            using (var session = _server.Store.OpenSession())
            {
                session.Store(view);
                session.SaveChanges();
            }
            return view;
        }

        private DataView Load(string id)
        {
            using (var session = _server.Store.OpenSession())
                return session.Load<DataView>(id);
        }

        // The failing view is due first; one update at a time, so the good one follows it.
        [Fact]
        public void DueViewsAreCheckedOutRefreshedStoredAndCheckedIn()
        {
            var hub = _server.CreateHub();
            var data = _server.Container.Resolve<IDataService>();
            var good = ((DataConnectionDto)data.CreateConnection("user/1", hub, null, "Odbc", CoreServer.Odbc(CoreServer.PostgreSql))).Id;
            // Same server with the port changed, so refreshes on it fail with an error that names
            // 5439.
            var bad = ((DataConnectionDto)data.CreateConnection("user/1", hub, null, "Odbc", CoreServer.Odbc(CoreServer.PostgreSql.Replace("5432", "5439")))).Id;
            var failing = StoreView(hub, bad, "failing", -20);
            var due = StoreView(hub, good, "due", -10);
            var later = StoreView(hub, good, "later", 30);
            var busy = StoreView(hub, good, "busy", -5);
            using (var session = _server.Store.OpenSession())
            {
                // An existing checkout marks busy as taken, so the service must skip it even
                // though it is due.
                session.Store(new DataViewCheckout { DataViewId = busy.Id });
                session.SaveChanges();
            }

            Start();
            Func<string[]> checkouts = () =>
            {
                using (var session = _server.Store.OpenSession())
                    return session.Query<DataViewCheckout>().Customize(x => x.WaitForNonStaleResults()).Select(x => x.DataViewId).ToArray();
            };
            // Done once due has a status and only busy's checkout remains, meaning the service has
            // checked its own views back in; the wait lasts up to 120 seconds.
            var refreshed = WaitFor(() => Load(due.Id).LastStatus != null && checkouts().Length == 1, 120);
            Stop();

            Assert.True(refreshed, Output);
            Assert.Equal("Failed", Load(failing.Id).LastStatus);
            Assert.Contains("5439", Load(failing.Id).LastError);
            var updated = Load(due.Id);
            Assert.Equal("Success", updated.LastStatus);
            Assert.True(updated.NextRunTime > DateTime.UtcNow);
            // The refreshed table is stored as an attachment whose key starts with data:dataview:,
            // the view id and a colon, and exactly one must exist.
            var key = _server.Store.DatabaseCommands.GetAttachmentHeadersStartingWith("data:dataview:" + due.Id + ":", 0, 10).Single().Key;
            var table = new StreamReader(_server.Store.DatabaseCommands.GetAttachment(key).Data()).ReadToEnd();
            Assert.Contains("West", table);
            // later is not yet due and busy was checked out, so neither was refreshed and busy's
            // checkout is left in place.
            Assert.Null(Load(later.Id).LastStatus);
            Assert.Null(Load(busy.Id).LastStatus);
            Assert.Equal(new[] { busy.Id }, checkouts());
        }
    }
}
