/*
 * Runs a background thread that repeatedly finds active data views whose next run time has passed
 * and hands each one to the thread pool, keeping at most a configured number running. The thread
 * sleeps when the server instance is missing, when nothing is due, or after an error. Stop wakes
 * it through the shared reset event and cancellation token. Two ID sets guarded by idMutex keep
 * views that are running or just completed out of the next query. Each update checks the view out,
 * re-checks that it is still due, updates it, records counters and always checks the view back in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Raven.Client;
using NLog;
using Raven.Client.Document;
using Raven.Client.Linq;
using Velrania.Server.Indexes;

namespace Velrania.Server.DataService
{
    public class UpdateScheduler
        : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Values are in milliseconds: 60 seconds of idle sleep and 250 ms between checks for a
        /// free slot. The -1 default asks GetMaxConcurrentThreads to derive the limit from the
        /// processor count.
        /// </summary>
        private static int DefaultSleepDuration = 60000;
        private static int DefaultWaitDuration = 250;
        private static int DefaultMaxConcurrentThreads = -1;

        /// <summary>
        /// Keys read from appSettings once, when the scheduler thread starts.
        /// </summary>
        private static string SleepDurationSettingsKey = "sleepduration";
        private static string WaitDurationSettingsKey = "waitduration";
        private static string MaxConcurrentThreadsSettingsKey = "maxconcurrentupdates";

        private readonly IDocumentStore _store;
        private readonly IDataService _data;
        private readonly IAdministrationService _admin;
        private readonly IPerformanceCounterService _perf;
        private readonly IInstanceService _instance;
        private readonly IMappingEngine _mapper;

        /// <summary>
        /// The token is shared by the scheduler loop, the queued work items and UpdateView; the
        /// event lets Stop cut short a sleep or a wait.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken;
        private AutoResetEvent resetEvent;

        private Thread schedulerThread;
        /// <summary>
        /// runningIds holds views that are queued or updating, and completedIds holds those
        /// finished since the last query. Both are reached from pool threads and are guarded by
        /// idMutex.
        /// </summary>
        private HashSet<string> runningIds;
        private HashSet<string> completedIds;
        private object idMutex;

        public UpdateScheduler(IDocumentStore store,
                               IDataService data,
                               IAdministrationService admin,
                               IPerformanceCounterService perf,
                               IInstanceService instance,
                               IMappingEngine mapper)
        {
            _store = store;
            _data = data;
            _admin = admin;
            _perf = perf;
            _instance = instance;
            _mapper = mapper;
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            resetEvent = new AutoResetEvent(false);
            runningIds = new HashSet<string>();
            completedIds = new HashSet<string>();
            idMutex = new object();
        }

        #region Public Methods

        public void Start()
        {
            if (schedulerThread == null)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                    cancellationToken = cancellationTokenSource.Token;
                }

                schedulerThread = new Thread(ScheduleUpdates);
                schedulerThread.Start();

                _logger.Info("Velrania Data Service started.");
            }
        }

        public void Stop()
        {
            if (schedulerThread != null)
            {
                // Cancel comes before Set so that the woken loop sees the request and exits. Join
                // then blocks until it has, although pool work items may still be finishing.
                cancellationTokenSource.Cancel();
                resetEvent.Set();
                schedulerThread.Join(); // wait for thread to join
                schedulerThread = null;

                _logger.Info("Velrania Data Service stopped.");
            }
        }

        #endregion

        #region Private Methods

        private int GetProcessId()
        {
            var process = Process.GetCurrentProcess();
            try { return process.Id; }
            catch { }
            return -1;
        }

        /// <summary>
        /// Gets the thread sleep duration when there's no work.
        /// </summary>
        private TimeSpan GetSleepDuration()
        {
            var ms = DefaultSleepDuration;

            try
            {
                var sleepDuration = ConfigurationManager.AppSettings[SleepDurationSettingsKey];

                if (!string.IsNullOrEmpty(sleepDuration))
                {
                    // TryParse writes 0 when the value is not a number, which the clamp below
                    // turns into 10 ms rather than the default.
                    int.TryParse(sleepDuration, out ms);
                }
            }
            catch
            {                
            }

            // Never below 10 ms: "5" gives 10 ms, and "120000" gives two minutes.
            return TimeSpan.FromMilliseconds(Math.Max(10, ms));
        }

        /// <summary>
        /// Gets the thread sleep duration while there's work to do,
        /// but all threads are busy.
        /// </summary>
        private TimeSpan GetWaitDuration()
        {
            var ms = DefaultWaitDuration;

            try
            {
                var waitDuration = ConfigurationManager.AppSettings[WaitDurationSettingsKey];

                if (!string.IsNullOrEmpty(waitDuration))
                {
                    int.TryParse(waitDuration, out ms);
                }
            }
            catch
            {                
            }

            return TimeSpan.FromMilliseconds(Math.Max(10, ms));
        }

        private int GetMaxConcurrentThreads()
        {
            var threads = DefaultMaxConcurrentThreads;

            try
            {
                var maxConcurrentThreads = ConfigurationManager.AppSettings[MaxConcurrentThreadsSettingsKey];

                if (!string.IsNullOrEmpty(maxConcurrentThreads))
                {
                    // An unparsable value becomes 0 and ends up as a limit of 1.
                    int.TryParse(maxConcurrentThreads, out threads);
                }
            }
            catch
            {                
            }

            // A value of -1, whether from the default or the setting, means one slot per processor
            // with at least two: 1 core gives 2 and 8 cores give 8.
            if (threads == -1)
            {
                threads = Math.Max(2, Environment.ProcessorCount);
            }

            // Any other value below 1, such as 0 or -5, becomes 1.
            return Math.Max(1, threads);
        }

        private void ScheduleUpdates()
        {
            // Starting asleep delays the first query by one sleep duration. The settings above are
            // read only here, so changing them needs a restart.
            var sleeping = true;
            var sleepDuration = GetSleepDuration();
            var waitDuration = GetWaitDuration();
            var maxThreads = GetMaxConcurrentThreads();
            // Captured by the work-item lambdas, so it is shared with them: this thread increments
            // it and each finished item decrements it.
            var numThreads = 0;

            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                else if (sleeping)
                {
                    _logger.Debug("Sleeping for {0} seconds...", sleepDuration.TotalSeconds);
                    // Returns early when Stop sets the event, and the next pass then sees
                    // cancellation.
                    resetEvent.WaitOne(sleepDuration);
                    _logger.Debug("Waking...");
                    sleeping = false;
                    continue;
                }

                try
                {
                    _logger.Debug("Getting server instance...");
                    var instance = _instance.Load(SettingsUtil.INSTANCE_ID);
                    if (instance == null)
                    {
                        _logger.Warn("Server instance not available.");
                        sleeping = true;
                        continue;
                    }

                    _logger.Debug("Getting data views to update...");

                    string[] exceptIds;
                    var tempIds = completedIds;
                    
                    // The query skips views that are running or finished since the last pass.
                    // completedIds is swapped for a new set so that items finishing during the
                    // query record there.
                    lock (idMutex)
                    {
                        exceptIds = runningIds.Union(completedIds).ToArray();
                        tempIds = completedIds;
                        completedIds = new HashSet<string>();
                    }

                    var viewIds = GetUpdatableViewIds(exceptIds);

                    // When nothing is due, the old completed set is dropped, so those views can be
                    // picked again after the sleep.
                    if (viewIds.Count() == 0)
                    {
                        _logger.Debug("No data views were found to update.");
                        sleeping = true;
                        continue;
                    }

                    // When views are found, IDs completed during the query are merged back into
                    // the old set, so exclusions accumulate until a query returns nothing. For
                    // example, with {a} completed and b finishing mid-query, the set becomes {a,
                    // b}.
                    lock (idMutex)
                    {
                        foreach (var viewId in completedIds)
                        {
                            tempIds.Add(viewId);
                        }

                        completedIds = tempIds;
                    }

                    _logger.Info("Scheduling data view updates: {0}", string.Join(", ", viewIds));

                    // i only advances when a slot is free; otherwise the loop waits and checks
                    // again. On cancellation the remaining views are left unscheduled.
                    for (int i = 0; i < viewIds.Count(); )
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (numThreads < maxThreads)
                        {
                            Interlocked.Increment(ref numThreads);
                            // Declared inside the loop so each work item captures its own ID.
                            var viewId = viewIds[i++];

                            lock (idMutex)
                            {
                                // Recorded before queueing so the next query already excludes it.
                                runningIds.Add(viewId);
                            }

                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                // An item that starts after Stop returns without touching
                                // runningIds or numThreads, since the scheduling loop is exiting.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }

                                // UpdateDataView catches its own exceptions, so the bookkeeping
                                // below runs after every update.
                                UpdateDataView(viewId);

                                lock (idMutex)
                                {
                                    runningIds.Remove(viewId);
                                    completedIds.Add(viewId);
                                }

                                Interlocked.Decrement(ref numThreads);
                            });
                        }
                        else
                        {
                            resetEvent.WaitOne(waitDuration);
                        }
                    }

                    // The outer loop continues without sleeping, so the next query follows at
                    // once.
                    _logger.Debug("Finished scheduling data view updates.");
                }
                catch (OperationCanceledException)
                {
                    // expected exception (ignore)
                }
                catch (Exception ex)
                {
                    // Other failures are logged, and the thread sleeps a full sleep duration
                    // before retrying.
                    _logger.Error(ex);
                    sleeping = true;
                    continue;
                }
            }
        }

        /// <summary>
        /// Gets the IDs of outdated data view objects sorted by next
        /// update time in the instance. The method will exclude IDs in
        /// <paramref name="exceptIds"/>.
        /// </summary>
        internal string[] GetUpdatableViewIds(IEnumerable<string> exceptIds)
        {
            using (var session = _store.OpenSession())
            {
                // Taken once so that every comparison uses the same UTC instant.
                var now = DateTime.UtcNow;
                try
                {
                    // Waits for the UpdatableDataViews index to include writes made before the
                    // query, so recently changed run times are seen.
                    var query = session.Query<DataView, UpdatableDataViews>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow());

                    var r = query.Where(x => x.IsActive &&
                                              x.NextRunTime != null &&
                                              x.NextRunTime <= now)
                                 .Select(x => new { x.Id, x.NextRunTime })
                                 .TakeAll(session)
                                 .OrderBy(x => x.NextRunTime)
                                 .Select(x => x.Id)
                                 .Except(exceptIds)
                                 .ToArray();

                    // Except also drops duplicate IDs, keeping the first, earliest-due occurrence.
                    return r;
                }
                catch (Exception ex)
                {
                    _logger.Error("Unable to query updatable views", ex);
                    // A failed query reads as nothing due, so the scheduler goes back to sleep.
                    return new string[0];
                }
            }                
        }

        internal bool IsUpdatableView(string viewId)
        {
            // Repeats the scheduling filter for one view, so a view updated elsewhere between the
            // scheduling query and the checkout is skipped.
            using (var session = _store.OpenSession())
            {
                var now = DateTime.UtcNow;

                var r = session.Query<DataView, UpdatableDataViews>()
                .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                .Where(x => x.Id == viewId &&
                            x.IsActive &&
                            x.NextRunTime != null &&
                            x.NextRunTime <= now)
                .Select(x => x.Id)
                .ToArray();

                return r.Any();
            }
        }

        private void UpdateDataView(string viewId)
        {
            // Started before checkout, so the recorded time includes checking out and the due
            // re-check.
            var sw = Stopwatch.StartNew();

            try {
                _logger.Debug("Beginning update for {0}...", viewId);

                // check out view
                var lockResult = _data.CheckOutView("user/1", viewId);
                // Only a boxed true counts as a checkout; false or any other result skips the
                // update.
                if (lockResult is bool && (bool)lockResult)
                {
                    try
                    {
                        _logger.Debug("Checked out {0}.", viewId);

                        if (!IsUpdatableView(viewId))
                        {
                            _logger.Info("Nothing to do: {0} is up-to-date.", viewId);
                            // Returning here still runs the finally block, so the view is checked
                            // in.
                            return;
                        }

                        // perform update
                        _logger.Debug("Updating {0}...", viewId);
                        _perf.Get("DataAcquisitionAttempts").Increment();
                        long size = 0;
                        // UpdateView receives both IsUpdateInterrupted and the token, and reports
                        // the amount of data acquired through size.
                        _data.UpdateView("user/1", viewId, IsUpdateInterrupted, cancellationToken, out size);
                        _perf.Get("DataAcquisitionTotalSize").IncrementBy(size);
                        // AvgSize and its base form an average: two updates of 100 and 300 add 400
                        // to the value and 2 to the base, which shows as 200.
                        _perf.Get("DataAcquisitionAvgSize").IncrementBy(size);
                        _perf.Get("DataAcquisitionAvgSizeBase").Increment();
                        // These are Stopwatch ticks, whose length depends on Stopwatch.Frequency.
                        // If UpdateView throws, the counters after it are skipped, but the attempt
                        // has already been counted.
                        var ticks = sw.ElapsedTicks;
                        _perf.Get("DataAcquisitionAvgTime").IncrementBy(ticks);
                        _perf.Get("DataAcquisitionAvgTimeBase").Increment();
                    }
                    finally
                    {
                        // check in view
                        _data.CheckInView("user/1", viewId);
                        _logger.Debug("Checked in {0}.", viewId);
                    }
                }
                else
                {
                    _logger.Debug("Unable to get exclusive checkout for {0}.", viewId);
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so a failing view does not stop the others.
                _logger.ExceptionAsError(ex);
            }
        }

        private bool IsUpdateInterrupted()
        {
            // UpdateView receives this check so it can stop early when the instance reports "down"
            // or Stop was called.
            return _instance.GetState() == "down" ||
                   cancellationToken.IsCancellationRequested;
        }

        #endregion

        #region IDisposable Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the token source and the event but leaves the scheduler thread alone, so Stop
        /// has to come first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                resetEvent.Close();

                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }

                if (resetEvent != null)
                {
                    resetEvent.Dispose();
                    resetEvent = null;
                }
            }
        }

        #endregion
    }
}
