/*
 * Deletes authentication tokens whose Created time is older than the "authtimeout" setting, read
 * in seconds from the instance settings. It counts expired tokens through the
 * AuthTokensByExpiration index, and only when some exist deletes them by index with an equivalent
 * Lucene query. With authtimeout 3600, tokens created more than an hour ago are removed.
 */
using Velrania.Server.Indexes;
using NLog;
using Quartz;
using System;
using System.Linq;

namespace Velrania.Server.Service.Jobs
{
    [DisallowConcurrentExecution]
    public class PurgeExpiredAuthTokensJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly Raven.Client.IDocumentStore _store;
        private readonly Core.Interfaces.IInstanceService _instance;

        public PurgeExpiredAuthTokensJob(Raven.Client.IDocumentStore store, Core.Interfaces.IInstanceService instance)
        {
            this._store = store;
            this._instance = instance;
        }

        public void Execute(IJobExecutionContext context)
        {
            _logger.Debug("Starting PurgeExpiredAuthTokensJob.");
            try
            {
                // get defined settings
                Int32 authtimeout = Int32.Parse(_instance.Load().Settings["authtimeout"]);

                // open a session
                using (var session = _store.OpenSession())
                {
                    // get a count of expired tokens
                    var expiredCount = session.Query<Core.AuthenticationToken, AuthTokensByExpiration>()
                        .Count(x => x.Created < DateTime.UtcNow.AddSeconds(-authtimeout));

                    _logger.Debug("{0} AuthTokens are expired.", expiredCount);

                    // if any exist, purge them
                    if (expiredCount > 0)
                    {
                        // purge programmatically since we do not have the raw query string
                        var entities = session.Advanced
                            .LuceneQuery<Core.AuthenticationToken, AuthTokensByExpiration>()
                            .WhereLessThan("Created", DateTime.UtcNow.AddSeconds(-authtimeout));

                        // convert to index query
                        var query = entities.ToString();
                        // Passing true lets the delete run against a stale index, so tokens not
                        // yet indexed stay until a later run.
                        session.Advanced.DocumentStore.DatabaseCommands.DeleteByIndex(
                            "AuthTokensByExpiration",
                            new Raven.Abstractions.Data.IndexQuery { Query = query.ToString() },
                            true);
                    }
                }

                _logger.Debug("Completed PurgeExpiredAuthTokensTask.");
            }
            catch (Exception ex)
            {
                // Failures are logged as errors and swallowed, so the job keeps running on later
                // triggers.
                _logger.Error("Error in PurgeExpiredAuthTokensTask: {0}", ex.ToString());
            }
        }
    }
}
