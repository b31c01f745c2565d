/*
 * Drives one helper viewer process through a render request and decides whether that process is
 * reused or replaced afterward. HandleRequest arms a timeout, then starts a background thread. The
 * thread writes the request into a shared memory-mapped file and signals the viewer through a
 * named event pair. It then blocks until the viewer answers, reads the images back and passes them
 * to the request's response handler. Every path ends in CheckIn, which applies the memory,
 * render-count and lifetime limits before marking the worker available. A timeout, or the process
 * exiting mid-request, takes the same route through AbortThreadRun. The pool's
 * KillAndReplaceProcessManually resets the counters and re-arms the lifetime timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Velrania.Rendering.Service
{
    public class PoolableProcess
    {

        /// <summary>
        /// Pool slot number; CreateProcess passes it to the viewer, and the mapped files and events
        /// are named with it.
        /// </summary>
        public int Index { get; set; }
        public Process Process { get; set; }
        public Thread WaitThread { get; set; }
       
        /// <summary>
        /// Named auto-reset event the viewer sets when it has finished a render; ThreadRun blocks
        /// on it.
        /// </summary>
        public EventWaitHandle DefinitionWait { get; set; }
        /// <summary>
        /// Named auto-reset event ThreadRun sets to tell the viewer a request is waiting in
        /// DefinitionFile.
        /// </summary>
        public EventWaitHandle DefinitionHandled { get; set; }
        public MemoryMappedFile DefinitionFile { get; set; }
        public MemoryMappedFile ThumbnailFile { get; set; }
        /// <summary>
        /// False while the worker is checked out or being replaced; CheckOut only considers entries
        /// where it is true.
        /// </summary>
        public bool Available { get; set; }
        /// <summary>
        /// Completed renders since the process was last started; KillAndReplaceProcessManually
        /// resets it to zero and CheckRenders compares it with MaxViewerRenders.
        /// </summary>
        public int Served { get; set; }
        public DateTime LastAvailable { get; set; }
        public RenderRequest Request { get; set; }
        /// <summary>
        /// Distinct XamlFile values this process has rendered, which CheckOut(guid) matches
        /// against; it is cleared when the process is replaced.
        /// </summary>
        public List<string> RequestedGuids { get; set; }
        public Stopwatch RequestTimer { get; set; }

        /// <summary>
        /// convenience property to return the number of of "slots" available to still render on this machine without exceeding memory limits
        /// uses settings from test results on server that determined average memory usage for a thumbnail render
        /// </summary>
        public int SlotsAvailable
        {
            get
            {
                // Floors MaxWorkingSetForProcess divided by AverageUniqueMemoryHit, then subtracts
                // the number of distinct definitions already rendered, so each new definition uses
                // up one slot.
                var working = (int) Math.Floor(Program.MaxWorkingSetForProcess*1.0/ProcessPool.AverageUniqueMemoryHit);
                return working - this.RequestedGuids.Count;
            }
        }

        // internal/disposal properties
        internal VelraniaThumbnailService Service { get; set; }
        internal bool IsFirstRun { get; set; }
        private  bool IsProcessing { get; set; }
        /// <summary>
        /// Set while the pool kills this process on purpose, so the resulting Exited event does not
        /// trigger a second replacement.
        /// </summary>
        internal bool IgnoreExited { get; set; }
        internal Timer LifeTimer { get; set; }

        /// <summary>
        /// Set when the lifetime timer fires during a render; CheckLifetime acts on it at the next
        /// CheckIn.
        /// </summary>
        internal bool LifeTimeExhausted { get; set; }
        /// <summary>
        /// Set under responseLock by whichever of AbortThreadRun and ThreadRun handles the response
        /// first, so the other does nothing further.
        /// </summary>
        private bool ThreadRunAborted { get; set; }
        private readonly object responseLock = new object();

        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Service");

        public bool IsBeingKilled { get; set; }
        
        public PoolableProcess()
        {
            RequestedGuids = new List<string>();
            RequestTimer = new Stopwatch();
        }

        /// <summary>
        /// Replaces any previous lifetime timer with a one-shot timer; a ProcessMaxLifetime of zero
        /// leaves it unarmed, so the process never expires by age.
        /// </summary>
        internal void InitializeLifeTimer()
        {
            AbortLifeTimer();
            LifeTimer = new Timer();
            
            if (SettingDefaults.ProcessMaxLifetime.TotalMilliseconds > 0) // make sure we actually are setting this so, so if zero, don't
            {
                logger.Info("PoolableProcess[{0}] Starting Lifetime Timer: {1}ms", Index, SettingDefaults.ProcessMaxLifetime.TotalMilliseconds);
                LifeTimer.Interval = SettingDefaults.ProcessMaxLifetime.TotalMilliseconds;
                LifeTimer.AutoReset = false;
                LifeTimer.Enabled = true;
                LifeTimer.Elapsed += LifeTimeAbort;
                LifeTimer.Start();
            }
        }

        private Timer TimeoutTimer { get; set; }

        /// <summary>
        /// Called on a worker that has already been checked out. It restarts the stopwatch, arms a
        /// one-shot timeout and records the definition for affinity. It then runs ThreadRun on a
        /// background thread so the caller does not wait for the render.
        /// </summary>
        internal void HandleRequest(RenderRequest tr)
        {
            logger.Info("PoolableProcess[{0}] Handling request for {1}. Process render {2} of {3}", Index, tr.Guid, Served, SettingDefaults.MaxViewerRenders);
            Process.Refresh();
            Process.EnableRaisingEvents = true;
            RequestTimer.Restart();
           
            AbortTimer();

            TimeoutTimer = new Timer();
            // IsFirstRun is true when CheckOut picked this worker without a definition match, and
            // then the separate first-run timeout applies.
            var intervalMilliseconds = (!IsFirstRun)
                ? Properties.Settings.Default.ProcessTimeOut.TotalMilliseconds
                : SettingDefaults.ProcessTimeOutFirstRun.TotalMilliseconds;

            logger.Info("PoolableProcess[{0}] Setting timeout to {1}ms.", Index, intervalMilliseconds);
            
            TimeoutTimer.Interval = intervalMilliseconds;

            TimeoutTimer.AutoReset = false;
            TimeoutTimer.Enabled = true;
            TimeoutTimer.Elapsed += TimedAbort;
            TimeoutTimer.Start();

            Request = tr;
            // Adds each XamlFile only once, so SlotsAvailable counts distinct definitions, not
            // renders.
            if (RequestedGuids.IndexOf(tr.Idd.XamlFile) < 0) 
                RequestedGuids.Add(tr.Idd.XamlFile);

            ThreadRunAborted = false;
            WaitThread = new Thread(ThreadRun);
            WaitThread.IsBackground = true;
            WaitThread.Start();

        }

        /// <summary>
        /// The Exited handler. Deliberate kills return early because IgnoreExited is set. A crash
        /// during a render fails that request through AbortThreadRun. A crash while idle replaces
        /// the process straight away.
        /// </summary>
        internal void Process_Exited(object sender, EventArgs e)
        {
            Available = false;
            if (IgnoreExited) return;
            if (IsProcessing)
            {
                logger.Error("PoolableProcess[{0}] Process exited abnormally.", Index);
                Request.Idd.Error = new Rendering.Common.Error(String.Format("PoolableProcess[{0}] Process exited abnormally during request.", Index));
                AbortThreadRun();
            }
            else
            {
                logger.Error("PoolableProcess[{0}] Process exited abnormally while idle.", Index);
                Service.Processes.KillAndReplaceProcessManually(this);
                Available = true;
            }
        }

        /// <summary>
        /// Fires once when the lifetime ends. A busy worker is only flagged for CheckLifetime; an
        /// idle one is marked unavailable while it is replaced, so CheckOut cannot hand it out
        /// half-restarted.
        /// </summary>
        private void LifeTimeAbort(object sender, ElapsedEventArgs e)
        {
            logger.Info("PoolableProcess[{0}] LifeTimeAbort: {1}", Index, e.SignalTime);
            AbortLifeTimer();
            
            if (!Available)
            {
                LifeTimeExhausted = true;
                return;
            }
            Available = false;
                Service.Processes.KillAndReplaceProcessManually(this);
            Available = true;
        }

        /// <summary>
        /// Runs on WaitThread. Every outcome, whether a null definition, a failed write, a viewer
        /// error or success, answers the response handler and then calls CheckIn. CheckIn aborts
        /// this same thread, and the ThreadAbortException catch below ends it quietly.
        /// </summary>
        private void ThreadRun()
        {
            try
            {
                logger.Info("PoolableProcess[{0}] signaling process to render definition.", Index);
                if (Request.Definition == null)
                {
                    logger.Error("PoolableProcess[{0}] definition is null.", Index);
                    Request.Idd.Error = new Rendering.Common.Error(String.Format("PoolableProcess[{0}] definition is null.", Index));
                    AbortTimer();
                    Request.ResponseHandler.HandleResponse(Request);
                    CheckIn();
                    return;
                }

                logger.Info("PoolableProcess[{0}] writing request to mapped file.", Index);
                var okbuffering = false;
                try
                {
                    // A false result or an exception both lead to the error response below, and
                    // the viewer is never signalled.
                    using (var defAccessor = DefinitionFile.CreateViewAccessor())
                        okbuffering = Request.WriteRequestToAccessor(defAccessor);
                }
                catch (Exception ex)
                {
                    Request.Idd.Error =
                        new Rendering.Common.Error(String.Format(
                            "PoolableProcess[{0}] writing request failed: {1}", Index, ex.ToString()));
                }
                
                if (!okbuffering)
                {
                    logger.Error(Request.Idd.Error);
                    AbortTimer();
                    Request.ResponseHandler.HandleResponse(Request);
                    CheckIn();
                    return;
                }

                // signal process to render this definition
                logger.Info("PoolableProcess[{0}] signaling and waiting...", Index);
                IsProcessing = true;
                // Sets DefinitionHandled and waits on DefinitionWait in one step. The wait has no
                // timeout of its own and relies on TimeoutTimer; when TimeoutTimer fires, AbortThreadRun
                // unblocks it by aborting the thread.
                EventWaitHandle.SignalAndWait(DefinitionHandled, DefinitionWait);

                // The timeout already sent an error response, replaced the process and checked in,
                // so reading the mapped file now would repeat that work.
                lock (responseLock)
                {
                    if (ThreadRunAborted) return; // bail if we've been killed already by having the thread go stale (timeout)
                    ThreadRunAborted = true;
                    AbortTimer();
                }
                    // abort our timeout timer bc the process did respond to us anyways so we want to kill the right process

                IsProcessing = false;

                logger.Info("PoolableProcess[{0}] waited for {1} milliseconds.", Index, RequestTimer.ElapsedMilliseconds);
                // Incremented only after the viewer has answered, so timed-out or failed writes do
                // not count toward MaxViewerRenders.
                Served++;

                logger.Info("PoolableProcess[{0}] reading response.", Index);
                
                using (var resAccessor = ThumbnailFile.CreateViewAccessor())
                {
                // Fills the request from the thumbnail mapped file, then clears that region with
                // ClearResponseFromAccessor before the worker is reused.
                Request.ReadResponseFromAccessor(resAccessor);

                Request.ClearResponseFromAccessor(resAccessor);
                }

                logger.Info("PoolableProcess[{0}] Received Images from PID: {1}", Index, Process.Handle.ToString());
                
                logger.Info("PoolableProcess[{0}] Definition: {1}", Index, Request.Key.Split('|')[0]);
                
                if (Request.Idd.ImageData.Count > 0)
                    logger.Info("PoolableProcess[{0}] Image[0]: {1}", Index, Request.Idd.ImageData[0].Length.ToString());
                else
                    logger.Error("PoolableProcess[{0}] Image[0]: {1}", Index, "NO IMAGES");

                // A viewer-reported error answers the client first, then restarts the process;
                // CheckIn still runs in the finally block even if the handler throws.
                if (Request.Idd.Error != null)
                    // remove from the pool if the process errored - kill and restart
                {
                    logger.Info("PoolableProcess[{0}] removing crashed process: {1}; Error: {2}", Index, Process.Id, Request.Idd.Error);
                    try
                    {
                        Request.ResponseHandler.HandleResponse(Request);
                        Service.Processes.KillAndReplaceProcessManually(this);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("PoolableProcess[{0}] threw exception handling response: {1}", Index, ex);
                    }
                    finally
                    {
                        CheckIn();
                    }
                }
                else
                {
                    // send back the response to the client and check back in the process
                    try
                    {
                        logger.Info("PoolableProcess[{0}] gave response to handler: {1}", Index, Process.Id);
                        Request.ResponseHandler.HandleResponse(Request);
                    }
                    catch
                    {
                            /* we don't care, client made the request and bailed as long as we handled it and checked back in */
                    }
                    finally
                    {
                        CheckIn();
                    }    
                }
            }
            catch (ThreadAbortException)
            {
                    // means the thread is being killed to stale/abandon wait
                // do nothing, so we don't spam the logs with annoying exceptions
            }
            catch (Exception e)
            {
                logger.Error("PoolableProcess[{0}] threw unhandled exception: {1}", Index, e);
            }

        }


        /// <summary>
        /// Shared by the timeout and by a mid-render exit. It keeps an existing error, such as the
        /// abnormal-exit message, and otherwise records a timeout error. It then answers the
        /// client, replaces the process and checks in.
        /// </summary>
        private void AbortThreadRun()
        {
            lock (responseLock)
            {
                if (ThreadRunAborted) return;
                ThreadRunAborted = true;
                AbortTimer();
            }
            IsProcessing = false;
            logger.Info("PoolableProcess[{0}] removing timed-out process: {1}", Index, Process.Id);
            if (Request.Idd.Error == null)
                Request.Idd.Error =
                    new Rendering.Common.Error(String.Format("PoolableProcess[{0}] Request to process {1} timed out waiting for render.", Index, Process.Id));
            Request.ResponseHandler.HandleResponse(Request);
            Service.Processes.KillAndReplaceProcessManually(this);
            CheckIn();
        }

        /// <summary>
        /// Applies the memory, render and lifetime limits while Available is still false, so any
        /// replacement finishes before the worker can be checked out. It clears the request error
        /// only after the handler has received it.
        /// </summary>
        internal void CheckIn()
        {
            logger.Info("PoolableProcess[{0}] making process available: {1} after {2} milliseconds.", Index, Process.Id, RequestTimer.ElapsedMilliseconds);
            RequestTimer.Stop();
            CheckMemory();
            CheckRenders();
            CheckLifetime();
            Request.Idd.Error = null;
            LastAvailable = DateTime.Now;
            Available = true;
            WaitThread.Abort();
        }

        private void CheckMemory()
        {
            try
            {
                Process.Refresh();
                logger.Info("PoolableProcess[{0}] memory MB: {1} ", Index, (Process.WorkingSet64/1024/1024).ToString());
                if (!Process.HasExited && (Process.WorkingSet64 > Program.MaxWorkingSetForProcess))
                {
                    logger.Info("PoolableProcess[{0}] killing process {1} because it exceeded the allowable memory limit.", Index, Process.Id);
                    Service.Processes.KillAndReplaceProcessManually(this);
                }
            }
            catch (Exception e)
            {
                logger.Error("Unable to check process memory: {0}", e);
            }
        }

        private void CheckRenders()
        {
            try
            {
                // A MaxViewerRenders of zero disables the limit. With a limit of 50, the check
                // after the 50th render sees Served equal to 50 and replaces the process.
                if (Served >= SettingDefaults.MaxViewerRenders && SettingDefaults.MaxViewerRenders > 0)
                {
                    logger.Info("PoolableProcess[{0}] killing process {1} because it reached the allowable renders limit.", Index, Process.Id);
                    Service.Processes.KillAndReplaceProcessManually(this);
                }
            }
            catch (Exception e)
            {
                logger.Error("Unable to check process renders: {0}", e);
            }
        }

        private void CheckLifetime()
        {
            if (LifeTimeExhausted)
            {

                logger.Info("PoolableProcess[{0}] killing process {1} because it reached the maximum life-span.", Index, Process.Id);
                Service.Processes.KillAndReplaceProcessManually(this);
                LifeTimeExhausted = false;
            }
        }

        /// <summary>
        /// Stops, detaches and disposes the request timeout and nulls TimeoutTimer, so calling it again does
        /// nothing.
        /// </summary>
        internal void AbortTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Stop();
                TimeoutTimer.Elapsed -= TimedAbort;
                TimeoutTimer.Dispose();
                TimeoutTimer = null;
            }
        }

        internal void AbortLifeTimer()
        {
            if (LifeTimer != null)
            {
                LifeTimer.Stop();
                LifeTimer.Elapsed -= LifeTimeAbort;
                LifeTimer.Dispose();
                LifeTimer = null;
            }
        }

        internal void TimedAbort(object sender, EventArgs e)
        {
            AbortThreadRun();
        }

        /// <summary>
        /// Disarms both timers; KillAndReplaceProcessManually calls it before killing so neither
        /// timer fires against the process being replaced.
        /// </summary>
        internal void Abort()
        {
            AbortTimer();
            AbortLifeTimer();
        }
    }
}
