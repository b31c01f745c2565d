/*
 * Process helpers: one tells whether the code runs in the hosting service, one tells whether the
 * current Windows identity is in the Administrators role, and Spawn runs a command hidden, writes
 * its output and error text to the debug log, and returns its exit code.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using Raven.Client.Embedded;
using Raven.Client;
using Raven.Client.Document;

namespace Velrania.Server.Core.Util
{
    public class ProcessUtil
    {
        /// <summary>
        /// Determines if the application is running in the core service
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public static bool IsRunningInCoreService(IDocumentStore store)
        {
            // Either signal is enough: an embedded document store, or an entry assembly with the
            // service's name. Where there is no entry assembly, as under ASP.NET, the executing
            // assembly's name is compared instead.
            var embeddedStore = store is EmbeddableDocumentStore;
            var serviceApp = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name == "Velrania.Server.Service";
            return embeddedStore || serviceApp;
        }

        /// <summary>
        /// Determines if the curent user is an administrator
        /// (does not work when UAC is on)
        /// </summary>
        /// <returns></returns>
        public static bool IsRunningAsAdmin()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static int Spawn(string cmd, string args)
        {
            try
            {
                var startInfo = new ProcessStartInfo()
                {
                    Verb = "runas",
                    Arguments = args,
                    FileName = cmd,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                using (var p = new Process())
                {
                    p.StartInfo = startInfo;
                    p.Start();

                    // Both streams are read to their end before WaitForExit, so the exit code and log
                    // lines are written only after the process has finished.
                    var errorRead = p.StandardError.ReadToEndAsync();
                    var output = p.StandardOutput.ReadToEnd();
                    var error = errorRead.Result;

                    p.WaitForExit();

                    NLog.LogManager.GetCurrentClassLogger().Debug("{3}: {0} {1}, Exit Code: {2}", p.StartInfo.FileName, p.StartInfo.Arguments, p.ExitCode, p.Id);
                    if (!string.IsNullOrEmpty(output))
                    {
                        NLog.LogManager.GetCurrentClassLogger().Debug("{0} output: {1}", p.Id, output);
                    }

                    if (!string.IsNullOrEmpty(error))
                    {
                        NLog.LogManager.GetCurrentClassLogger().Debug("{0} error: {1}", p.Id, error);
                    }

                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                // Any failure to start or run the process, such as a missing file, is logged and
                // reported as exit code 1, the same result as a process that itself exits with 1.
                return 1;
            }
        }
    }
}
