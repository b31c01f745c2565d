/*
 * Quartz job that deletes stored bad-login records older than a time window read from the instance
 * settings. The scheduler entry point reads the window in minutes and passes it to the overload
 * that does the work, which can also be called directly. Setting the bad-login threshold to zero
 * turns purging off.
 */
using System;
using System.Linq;
using Velrania.Server.Core.Interfaces;
using NLog;
using Quartz;
using Raven.Abstractions.Data;
using Raven.Client;
using Velrania.Server.Core.Extensions;

namespace Velrania.Server.Service.Jobs
{
    // Without the DisallowConcurrentExecution attribute Quartz will
    // execute the job concurrently to itself if the start time fires
    // while the job is still running.
    [DisallowConcurrentExecution()]
    public class PurgeBadLoginsJob : IJob
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDocumentStore _store;
        private readonly IInstanceService _instance;

        public PurgeBadLoginsJob(IDocumentStore store, IInstanceService instance)
        {
            _store = store;
            _instance = instance;
        }

        /// <summary>
        /// int.Parse runs outside any try block, so a missing or non-numeric "badloginwindow"
        /// setting throws out of the job.
        /// </summary>
        public void Execute(IJobExecutionContext context)
        {
            Execute(int.Parse(_instance.Load().Settings["badloginwindow"]));
        }

        public void Execute(int badloginwindow)
        {
            _logger.Debug("Starting PurgeBadLoginsJob.");

            try
            {
                // Parse failures here land in the catch below and are only logged.
                int badloginthreshold = int.Parse(_instance.Load().Settings["badloginthreshold"]);

                if(badloginthreshold == 0)
                {
                    _logger.Debug("Noting to do.");
                    return;
                }

                // The window is in minutes back from now in UTC: with a 30-minute window at 12:00,
                // a record last modified at 11:20 falls before the 11:30 cutoff and is deleted.
                var cutoff = DateTime.UtcNow.AddMinutes(-badloginwindow);

                // Fetches every document whose key starts with "badlogin/", across the full paging
                // range.
                JsonDocument[] badloginrecords = _store.DatabaseCommands.StartsWith("badlogin/", null, 0, int.MaxValue, true, null);

                if (badloginrecords != null && badloginrecords.Length > 0)
                {
                    // LastModified is converted to UTC before the comparison so it matches the UTC
                    // cutoff.
                    JsonDocument[] expired = badloginrecords.Where(x => x.LastModified.Value.ToUniversalTime() < cutoff).ToArray();

                    if (expired.Length > 0)
                    {
                        foreach (JsonDocument record in expired)
                        {
                            // Each record is deleted with a null etag, one call per document.
                            _store.DatabaseCommands.Delete(record.Key, null);
                        }

                        _logger.Debug("Purged {0} bad login records.", expired.Length);
                    }
                }

                _logger.Debug("Completed PurgeBadLoginsJob.");
            }
            catch (Exception ex)
            {
                _logger.Error("Error in PurgeBadLoginsJob: {0}", ex.ToString());
            }
        }
    }
}
