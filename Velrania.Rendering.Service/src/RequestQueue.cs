/*
 * Holds pending render requests in a concurrent FIFO queue and dispatches them from one background
 * thread. Each pass sleeps briefly, fails any request older than the queue limit through its
 * response handler, and then pumps from the head. A handled request is discarded. An unhandled one
 * is dequeued and given to a process checked out from the service's pool for its XAML file, and
 * the pass stops as soon as no process is free. Initialize must run before Start, which takes the
 * service as its state.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;

using NLog;

using Velrania.Rendering.Common;

namespace Velrania.Rendering.Service
{
    /// <summary>
    /// Work queue.
    /// </summary>
    class RequestQueue
    {
        private static Logger logger = LogManager.GetLogger("Service");

        private const int SleepTime = 10;

        private Thread queueThread;

        private bool isRunning = false;
        private bool isInitialized = false;

        /// <summary>
        /// Copied from SettingDefaults.MaxSecondsInQueue when the queue is built, so the overtime
        /// check keeps that value for the queue's lifetime.
        /// </summary>
        private TimeSpan maxQueueTime;

        /// <summary>
        /// Gets the work queue.
        /// </summary>
        public ConcurrentQueue<RenderRequest> Requests
        {
            get;
            set;
        }

        public RequestQueue()
        {
           Requests = new ConcurrentQueue<RenderRequest>();
           maxQueueTime = TimeSpan.FromSeconds(SettingDefaults.MaxSecondsInQueue);
        }

        /// <summary>
        /// For debug purposes.
        /// </summary>
        private void DumpQueue()
        {
            string queue = string.Empty;
            foreach (RenderRequest r in Requests)
            {
                // Leaves a trailing comma; keys a and b log as "a,b,".
                queue += r.Key + ",";
            }

            Program.logger.Info("Queue: {0}", queue);
        }

        /// <summary>
        /// Checks to see if we need to drop any requests.
        /// </summary>
        private void CheckQueuedRequestOvertime()
        {
            DateTime now = DateTime.Now;
            foreach (RenderRequest r in Requests)
            {
                // A request expires once its creation time plus the limit is before now. With a 30
                // second limit, a request created at t is failed on the first pass after t+30s.
                if (r.Created + maxQueueTime < now)
                {
                    // This pass only reports the request and leaves it queued; marking it handled
                    // lets the pump loop drop it when it reaches the head.
                    r.Handled = true;
                    r.Idd.Error = new Error(string.Format("Request timed out ({0} seconds waiting for a process).", SettingDefaults.MaxSecondsInQueue));

                    r.ResponseHandler.HandleResponse(r);
                }
            }
        }

        private void ThreadRun(object state)
        {
            VelraniaThumbnailService service = (VelraniaThumbnailService)state;

            while (isRunning == true)
            {
                try
                {
                    // throttle
                    Thread.Sleep(SleepTime);

                    // drop a request (each is 30 seconds by default)
                    CheckQueuedRequestOvertime();

                    // pump the queue
                    bool wait = false;
                    // Only the head is ever considered, so requests leave in arrival order, and a
                    // request waiting for a process holds back everything behind it.
                    while (Requests.Count > 0 && !wait)
                    {
                        RenderRequest rr;
                        if (Requests.TryPeek(out rr))
                        {
                            if (!rr.Handled)
                            {
                                // A null result means no pooled process is free for this file, so
                                // the request stays at the head for the next pass.
                                PoolableProcess pp = service.Processes.CheckOut(rr.Idd.XamlFile);

                                // The request is taken off the queue only after a process is
                                // secured, so a failed checkout never loses it.
                                if (pp != null)
                                {
                                    // remove the request
                                    RenderRequest send;
                                    while (!Requests.TryDequeue(out send));

                                    // write it so the process subscriber can use it
                                    logger.Info("RequestQueue dispatching a RenderRequest to PID: {0} def: {1}", pp.Process.Handle.ToString(), send.Key.Split('|')[0]);
                                    pp.HandleRequest(send);
                                }
                                else
                                {
                                    // have to wait
                                    wait = true;
                                }
                            }
                            else
                            {
                                // remove the handled request
                                RenderRequest throwAway;
                                while (!Requests.TryDequeue(out throwAway));
                            }
                        }
                        else
                        {
                            // no more to try
                            wait = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop carries on, so one failing request or handler
                    // does not stop dispatching.
                    logger.Error<Exception>("RequestQueue error processing main loop: {0}", e);
                }
            }
        }

        public void Initialize()
        {
            isInitialized = true;
        }

        public void Start(object state)
        {
            // Does nothing before Initialize or once the thread exists, so repeated calls start
            // one thread at most.
            if (isInitialized && queueThread == null)
            {
                isRunning = true;

                queueThread = new Thread(ThreadRun);
                queueThread.Start(state);
            }
        }

        public void Stop()
        {
            // The loop sees the cleared flag after its current pass, and Join blocks until that
            // pass ends.
            isRunning = false;
            queueThread.Join();
        }
    }
}
