/*
 * Entry point for the rendering service, run either as a Windows service or interactively from a
 * console. It registers a process-wide logger for unhandled exceptions and can force-kill leftover
 * viewer processes at startup. It holds the shared settings that the pool reads, such as the
 * viewer file name and the per-process memory limit in bytes.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using GemBox.Spreadsheet;

namespace Velrania.Rendering.Service
{
    internal class Program
    {
        static DateTime startTime;
        static void Main(string[] args)
        {
            
            // Registered first so that failures during startup are also logged.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            logger.Info("Program Startup");

            // Clears viewer processes left over from an earlier run before the pool starts new
            // ones.
            if (Properties.Settings.Default.KillZombiesAtStart)
                KillZombies();
            logger.Info("Program After KillZombies");

            AlwaysSaveImages = false;
            SpreadsheetInfo.SetLicense("YOUR-LICENSE-KEY");
            // Interactive runs (or /console, as Mono never reports an interactive session) start
            // the service directly, run until Escape is pressed, then stop it and pause one second
            // before Main returns.
            if (Environment.UserInteractive || Array.IndexOf(args, "/console") >= 0)
            {
                var ds = new VelraniaThumbnailService();
                ds.ConsoleOnStart(null);
                
                Console.WriteLine("Service Started...");
                Console.WriteLine("<press ESCAPE to exit...>");

                ConsoleKeyInfo inkey;
                do
                {
                    inkey = Console.ReadKey();
                } while (inkey.Key != ConsoleKey.Escape);

                Console.WriteLine("Stopping...");
                ds.ConsoleOnStop();
                Thread.Sleep(1000);
            }
            else
            {
                logger.Info("Program Before Service Start");
                // service
                try
                {
                    var servicesToRun = new ServiceBase[] { new VelraniaThumbnailService() };
                    // Blocks until the service controller stops the service.
                    ServiceBase.Run(servicesToRun);
                }
                catch (Exception e)
                {
                    logger.Error(e.ToString());
                }
                logger.Info("Program After Service Start");
            }
        }

        /// <summary>
        /// Logs to log file for unhandled exceptions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var msg = String.Format("An unhandled exception has occurred: {0}", e.ExceptionObject);
            
            // Logged as Fatal when the runtime is about to terminate, otherwise as Error.
            if (e.IsTerminating)
            {
                logger.Fatal(msg);
            }
            else
            {
                logger.Error(msg);
            }
            
        }
   
        /// <summary>
        /// Enforce max viewer size in bytes
        /// </summary>
        public static long MaxWorkingSetForProcess =
            Properties.Settings.Default.ProcessKillMemoryLimit*1024*1024;

        /// <summary>
        /// Begin/end flags
        /// </summary>
        public static bool EndProcessingFlag = false;

        /// <summary>
        /// Counter
        /// </summary>
        public static int Count = 0;

        /// <summary>
        /// Assembly name host file must match if renamed
        /// </summary>
        internal static string DashboardViewerFilename = "Velrania.Rendering.Viewer.exe";

        internal static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Service");

        /// <summary>
        /// When true, saves a thumbnail for every render requested.
        /// </summary>
        internal static bool AlwaysSaveImages = false;

        /// <summary>
        /// Path where images will be saved with request naming schema
        /// </summary>
        internal static string DebugThumbnailSavePath = @"D:\tnails\testing";
        
        /// <summary>
        /// Kill any freestanding processes
        /// </summary>
        internal static void KillZombies()
        {
            using (var p = new Process())
            {
                p.StartInfo.FileName = "taskkill.exe";
                p.StartInfo.Arguments = "-f -im:" + DashboardViewerFilename;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                var message = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                logger.Info("Program Killed {0} zombie processes.", Occurences("SUCCESS:", message).ToString());
            }
        }

        /// <summary>
        /// Helper for CTRL+C
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Cancelling keeps the runtime from ending the process; only EndProcessingFlag is set.
            e.Cancel = true; // we kill it manually - this keeps us from getting bad output from ctrl+c
            EndProcessingFlag = true;
            logger.Info("Program CancelKeyPress fired...");
        }


        /// <summary>
        /// How many times the specified substring appeaars in the haystack
        /// </summary>
        /// <param name="needle"></param>
        /// <param name="haystack"></param>
        /// <returns></returns>
        private static int Occurences(string needle, string haystack)
        {
            var index = 0;
            var occurrence = 0;
            
            while ((index = haystack.IndexOf(needle, index, StringComparison.InvariantCulture)) != -1)
            {
                index += needle.Length;
                occurrence++;
            }

            return occurrence;
        }

    }

}
