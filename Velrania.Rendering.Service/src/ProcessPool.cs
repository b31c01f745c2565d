/*
 * Owns the fixed set of viewer workers and hands them out to render requests. At construction it
 * starts ProcessPoolSize viewer processes, each with its own named memory-mapped files and event
 * pair. CheckOut(guid) prefers an idle worker that has already rendered the same definition;
 * otherwise it takes the worker idle longest. KillAndReplaceProcessManually is the single path for
 * restarting a worker: it kills the process, starts a new one in the same slot and resets the
 * slot's counters, while the shared mapped files and events stay in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Velrania.Rendering.Service
{
    internal class ProcessPool
    {
        private List<PoolableProcess> Processes;
        internal bool Initialized;

        /// <summary>
        /// Memory estimate per distinct definition, divided into MaxWorkingSetForProcess by
        /// SlotsAvailable.
        /// </summary>
        internal static int AverageUniqueMemoryHit = 70; // in mb - this will vary depending on img/fonts/colors etc for this sample dash.
        internal static string procWorkDir = Properties.Settings.Default.DashboardViewerPath;
        internal static string procFileName = Program.DashboardViewerFilename;
        /// <summary>
        /// Clear all processes, presumably because the Service was aborted.
        /// </summary>
        internal void ClearPool()
        {
            if (Processes == null) return;
            foreach (var pp in Processes)
            {
                    pp.Available = false;
                    pp.IgnoreExited = true;
                try
                {
                    if (pp.WaitThread != null)
                        pp.WaitThread.Abort();
                    if (pp.Process != null)
                    {
                        pp.Process.Kill();
                        pp.Process.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e.ToString());
                }
            }
            this.Processes.Clear();
        }

        private int procs = Properties.Settings.Default.ProcessPoolSize;

        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Service");

        object checkoutMutex = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="service"></param>
        public ProcessPool(VelraniaThumbnailService service)
        {
            InitializePool(service);
        }

        /// <summary>
        /// Create a process pool of listed size
        /// </summary>
        private void InitializePool(VelraniaThumbnailService service)
        {
            Processes = new List<PoolableProcess>();

            for (var i = 0; i < procs; i++)
            {
                var pp = CreateAndStartPoolableProcess(i, service);
                if (pp == null)
                {
                    logger.Error("ProcessPool could not create a PoolableProcess.");
                    Initialized = false;
                    return;
                }

                Processes.Add(pp);
            }

            Initialized = true;

        }

        /// <summary>
        /// Create and start a new process for index
        /// </summary>
        private Process CreateProcess(int index)
        {
            
            // Arguments are the slot index and the service assembly's path, taken from CodeBase
            // with the file URI prefix removed; the index tells the viewer which named files and
            // events to open.
            var args = index.ToString() + " \"" + Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", String.Empty) + "\"";
            logger.Info("ProcessPool Create: {0}{1}, args: {2}", procWorkDir, procFileName, args);

            // Returns null when the viewer executable is missing, which InitializePool treats as a
            // failed start.
            if (!File.Exists(procWorkDir + procFileName))
            {
                logger.Error("Viewer executable not found: {0}{1}", procWorkDir, procFileName);
                return null;
            }

            return System.Diagnostics.Process.Start(
                new ProcessStartInfo(procWorkDir + procFileName, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = procWorkDir,
                    ErrorDialog = false
                }
                );
        }

        /// <summary>
        /// Create and start a poolable process at index specified with service specified as owner
        /// </summary>
        private PoolableProcess CreateAndStartPoolableProcess(int index, VelraniaThumbnailService service)
        {
            var proc = CreateProcess(index);
            if (proc == null) return null;

            // Also applies the byte limit from Program.MaxWorkingSetForProcess as the process's
            // maximum working set.
            proc.MaxWorkingSet = (IntPtr)Program.MaxWorkingSetForProcess;

            // Mapped-file sizes come from settings in kilobytes, multiplied by 1024. CreateOrOpen
            // and the named events attach to the same kernel objects that the viewer for this
            // index opens by name.
            var pp = new PoolableProcess
            {
                Index = index,
                Process = proc,
                Available = true,
                LastAvailable = DateTime.Now,
                ThumbnailFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen("DZRENDER_THUMB_" + index, Velrania.Rendering.Service.Properties.Settings.Default.ResponseMemoryFileSize * 1024),
                DefinitionFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen("DZRENDER_DEF_" + index, Velrania.Rendering.Service.Properties.Settings.Default.RequestMemoryFileSize * 1024),
                DefinitionWait = new EventWaitHandle(false, EventResetMode.AutoReset, "DZRENDER_WAIT_" + index),
                DefinitionHandled = new EventWaitHandle(false, EventResetMode.AutoReset, "DZRENDER_HANDLED_" + index),
                Service = service,
                Served = 0
            };
            
            pp.Process.EnableRaisingEvents = true;
            pp.Process.Exited += pp.Process_Exited;
            pp.InitializeLifeTimer();

            return pp;
        }

        /// <summary>
        /// IsBeingKilled makes repeat calls return, for example when CheckMemory and CheckRenders
        /// both trigger during one CheckIn. Failures while killing are only logged and the new
        /// process is started anyway.
        /// </summary>
        internal void KillAndReplaceProcessManually(PoolableProcess pp)
        {
            if (pp.IsBeingKilled) return;
            pp.IsBeingKilled = true;
            pp.IgnoreExited = true;
            pp.Abort();
            var pid = -1;
            try
            {
                var proc = pp.Process;
                pid = proc.Id;
                proc.Kill();
                // Logs once per second until the old process has exited, so the replacement never
                // runs alongside it.
                while (!proc.WaitForExit(1000))
                {
                    logger.Info("ProcessPool: Waiting for proces to exit: {0}, Index: {1}", pid, pp.Index);
                }
                proc.WaitForExit();
                proc.Close();
                logger.Info("ProcessPool: Killed process: {0}, Index: {1}", pid, pp.Index);
            }
            catch (Exception ex)
            {
                logger.Error("ProcessPool: Exception killing process: {0}, Index: {1}, Exception: {2}",pid, pp.Index, ex);
            }

            pp.Process = CreateProcess(pp.Index);
            if (pp.Process == null)
            {
                pp.IgnoreExited = false;
                pp.IsBeingKilled = false;
                return;
            }
            pp.Process.MaxWorkingSet = (IntPtr)Program.MaxWorkingSetForProcess;
            pp.Process.EnableRaisingEvents = true;
            pp.Process.Exited += pp.Process_Exited;
            pp.RequestedGuids = new List<string>();
            pp.LastAvailable = DateTime.Now;
            pp.RequestedGuids = new List<string>();
            pp.InitializeLifeTimer();
            // Resetting Served, RequestedGuids and the lifetime timer gives the new process fresh
            // limits, and clearing IgnoreExited re-arms crash handling.
            pp.Served = 0;
            pp.IsFirstRun = true;
            pp.IgnoreExited = false;
            pp.IsBeingKilled = false;
        }

        /// <summary>
        /// Retrieve an available process "randomly"- based on which one has been available the longest
        /// with fewest number of unique content types rendered. Can return null if no free process is found.
        /// </summary>
        /// <returns></returns>
        private PoolableProcess CheckOut()
        {

            // LINQ ordering is stable, so the final OrderBy is the primary key: earliest
            // LastAvailable wins, and ties keep the SlotsAvailable order.
            var proc = Processes.Where((entry) => entry.Available).OrderBy((entry) => entry.SlotsAvailable).OrderBy((entry) => entry.LastAvailable).FirstOrDefault();
            if (proc == null) return proc;
            proc.LastAvailable = DateTime.Now;
            proc.Available = false;
            // Marks the worker as having no match for this definition, which selects the first-run
            // timeout in HandleRequest.
            proc.IsFirstRun = true;
            logger.Info("ProcessPool CheckOut[1] at {0}", proc.Index);
            CheckViewerAlive(proc);
            return proc;
        }

        /// <summary>
        /// Retrieve a free process based on whether the guid and the type being rendered is already in its RequestedGuids list. If no process exists that satisfies the rendering request, retrieve any free process, and if no free proceses are available, return null.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public PoolableProcess CheckOut(string guid)
        {
            lock (checkoutMutex)
            {
                var proc =
                    Processes.Where(
                        (entry) =>
                        entry.Available && entry.RequestedGuids.Contains(guid))
                        .OrderBy((entry) => entry.LastAvailable)
                        .FirstOrDefault();

                if (proc == null)
                {
                    return CheckOut();
                }
                proc.LastAvailable = DateTime.Now;
                proc.Available = false;
                proc.IsFirstRun = false;
                logger.Info("ProcessPool CheckOut[2] found ({0}) at {1}", guid, proc.Index);
                CheckViewerAlive(proc);
                return proc;
            }
            }

        /// <summary>
        /// A viewer that has died since its last use is replaced before it is handed out, so the
        /// caller never gets an exited process.
        /// </summary>
        private void CheckViewerAlive(PoolableProcess pp)
        {
            if (pp.Process != null && !pp.Process.HasExited) return;
            logger.Info("ProcessPool found Process exited at index {0}", pp.Index);
            KillAndReplaceProcessManually(pp);
        }
    }
}
