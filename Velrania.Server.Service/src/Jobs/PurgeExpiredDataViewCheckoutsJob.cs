/*
 * Deletes data-view checkouts (edit locks) whose Created time is older than the lock timeout taken
 * from the instance settings. It first counts matching documents through the CheckedOutDataViews
 * index and only issues a delete when that count is above zero. The delete rebuilds the same
 * condition as a Lucene query string and runs DeleteByIndex against the index. A static flag makes
 * the first run after process start treat every checkout as expired, so any lock left from before
 * a restart is cleared.
 */
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using NLog;
using Quartz;
using System;
using System.Linq;

namespace Velrania.Server.Service.Jobs
{
    [DisallowConcurrentExecution]
    public class PurgeExpiredDataViewCheckoutsJob : IJob
    {
        /// <summary>
        /// Static because the job factory builds a fresh instance from the container for each run,
        /// so an instance field would be true every time.
        /// </summary>
        private static bool _firstrun = true;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly Raven.Client.IDocumentStore _store;
        private readonly Core.Interfaces.IInstanceService _instance;

        public PurgeExpiredDataViewCheckoutsJob(Raven.Client.IDocumentStore store, Core.Interfaces.IInstanceService instance)
        {
            this._store = store;
            this._instance = instance;
        }

        public void Execute(IJobExecutionContext context)
        {
            // for the first run after startup, reset all locks
            bool resetlocks = _firstrun;
            // Cleared before the try block, so even if the first run throws, later runs use the
            // normal timeout and not the full reset.
            _firstrun = false;

            _logger.Debug("Starting PurgeExpiredDataViewCheckoutsJob.");
            try
            {
                // get defined settings
                var lockTimeout = SettingsUtil.GetDataViewLockTimeout(_instance.Load().Settings);

                // open a session
                using (var session = _store.OpenSession())
                {
                    // get date past which models are expired 
                    var expiryDate = resetlocks ? DateTime.UtcNow : DateTime.UtcNow.AddSeconds(-lockTimeout);

                    // get a count of expired models
                    var expiredCount = session.Query<Core.DataViewCheckout, CheckedOutDataViews>()
                        .Count(x => x.Created < expiryDate);

                    _logger.Debug("{0} DataViewCheckouts are expired.", expiredCount);

                    // if any exist, purge them
                    if (expiredCount > 0)
                    {
                        // purge programmatically since we do not have the raw query string
                        var entities = session.Advanced
                            .LuceneQuery<Core.DataViewCheckout, CheckedOutDataViews>()
                            .WhereLessThan("Created", expiryDate);

                        // convert to index query
                        var query = entities.ToString();                        
                        // The final true argument lets the delete run even while the index is
                        // stale, so newly expired checkouts may be missed until a later run.
                        session.Advanced.DocumentStore.DatabaseCommands.DeleteByIndex(
                            "CheckedOutDataViews",
                            new Raven.Abstractions.Data.IndexQuery { Query = query.ToString() },
                            true);
                    }
                }

                _logger.Debug("Completed PurgeExpiredDataViewCheckoutsJob.");
            }
            catch (Exception ex)
            {
                // Exceptions are logged as errors and swallowed, so the scheduler keeps the job's
                // trigger.
                _logger.Error("Error in PurgeExpiredDataViewCheckoutsJob: {0}", ex.ToString());
            }
        }
    }
}
