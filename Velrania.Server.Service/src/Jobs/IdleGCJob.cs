using System;
using System.Linq;
using Velrania.Server.Core.Util;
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
    public class IdleGCJob : IJob
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IDocumentStore _store;
        public IdleGCJob(IDocumentStore store)
        {
            _store = store;
        }

        public void Execute(IJobExecutionContext context)
        {
            _logger.Debug("Starting IdleGCJob.");

            try
            {
                AdminStatistics stats = RavenDbUtil.GetServerStats(_store);
                DateTime lastactivity = stats.LoadedDatabases.Single(x => x.Name == "<system>").LastActivity;
                double lastactivityseconds = (DateTime.UtcNow - lastactivity).TotalSeconds;

                _logger.Debug("Last activity was {0} seconds ago.", lastactivityseconds);

                // Execute the gc if no activity has occurred in 15 seconds.
                if (lastactivityseconds > 15)
                {
                    _logger.Debug("Doing GC.");
                    RavenDbUtil.ForceServerGC(_store);
                }
                else
                {
                    _logger.Debug("Skipping GC. Waiting for a better time.", lastactivityseconds);
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionAsError(ex);
            }

            _logger.Debug("Done IdleGCJob.");
        }
    }
}
