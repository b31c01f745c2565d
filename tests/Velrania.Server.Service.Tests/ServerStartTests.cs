/*
 * Launches the built service executable under mono from a temporary copy of its Release output and
 * checks what one console start leaves behind. The checks cover its console output, a non-zero
 * exit code, the RavenDB file in the data folder and the settings written into the executable's
 * config file. The constructor copies the folder and Dispose deletes it. xUnit creates the class
 * anew for each test, so each test starts from a fresh copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Velrania.Server.Service.Tests
{
    // Starts Velrania.Server.Service.exe as its users do, from a copy of its output folder.
    public class ServerStartTests : IDisposable
    {
        /// <summary>
        /// A unique folder name keeps repeated or parallel runs from sharing files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "velrania-service-" + Guid.NewGuid().ToString("N"));

        public ServerStartTests()
        {
            var output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "Velrania.Server.Service", "bin", "Release"));
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the output folder; the +1 skips the
                // separator after the output path.
                var target = Path.Combine(_dir, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // The embedded store asks RavenDB for restricted anonymous access, which RavenDB grants
        // only with its commercial licence; with none installed the start is refused there, after
        // the config-only settings are written and the data folder is opened.
        [Fact]
        public void StartWritesConfigOnlySettingsAndIsRefusedByTheStoreLicence()
        {
            var instanceid = Guid.NewGuid().ToString();
            var start = new ProcessStartInfo("mono", string.Join(" ", "Velrania.Server.Service.exe", "/console", "/skipsslgeneration", "/shutdown", "/datapath=data", "/instanceid=" + instanceid))
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string output;
            int exitcode;
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so a full pipe cannot stall the process.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                exitcode = process.ExitCode;
            }

            Assert.StartsWith("Starting Velrania server...", output);
            Assert.Contains("Cannot set Raven/AnonymousAccess to 'None' without a valid license.", output);
            Assert.NotEqual(0, exitcode);
            Assert.True(File.Exists(Path.Combine(_dir, "data", "Raven.ravendb")));

            // The instance id passed on the command line and the storage type "munin" must both
            // appear as appSettings entries in the copied config.
            var settings = XDocument.Load(Path.Combine(_dir, "Velrania.Server.Service.exe.config")).Descendants("appSettings").Single().Elements("add");
            Assert.Equal(instanceid, settings.Single(x => (string)x.Attribute("key") == "instanceid").Attribute("value").Value);
            Assert.Equal("munin", settings.Single(x => (string)x.Attribute("key") == "Raven/StorageTypeName").Attribute("value").Value);
        }
    }
}
