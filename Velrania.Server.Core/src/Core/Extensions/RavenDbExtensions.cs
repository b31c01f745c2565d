/*
 * Helpers for RavenDB sessions: waiting until indexes stop being stale, collecting every result of
 * a query past the per-request cap through lazy paged follow-up queries, and turning a streaming
 * enumerator into its documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Raven.Client;
using System.Threading;
using Raven.Client.Linq;
using Raven.Abstractions.Data;

namespace Velrania.Server.Core.Extensions
{
    public static class RavenDbExtensions
    {
        public static void WaitForNonStaleIndexes(this ISyncAdvancedSessionOperation operation)
        {
            // Polls database statistics every 10 ms and returns only once no index is reported
            // stale, so it blocks for as long as indexing lags.
            while (operation.DocumentStore.DatabaseCommands.GetStatistics().StaleIndexes.Length > 0)
            {
                Thread.Sleep(10);
            }
        }

        public static void WaitForNonStaleIndex(this ISyncAdvancedSessionOperation operation, string indexname)
        {
            // Same polling, but waits only until the named index leaves the stale list.
            while (operation.DocumentStore.DatabaseCommands.GetStatistics().StaleIndexes.Contains(indexname))
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Take all documents from a query which may exceed the allowable limits of a single query request. If that happens, it will perform multiple queries and merge the results
        /// </summary>
        public static IQueryable<T> TakeAll<T>(this IRavenQueryable<T> query, IDocumentSession session)
        {
            var MaxQueryResults = 128;

            var results = new List<T>();
            RavenQueryStatistics stats;

            // The first page is fetched at once and also fills stats, whose TotalResults decides
            // how many more pages are queued.
            results = query.Statistics(out stats).Lazily().Value.ToList();

            var total = stats.TotalResults;
            if (total > MaxQueryResults)
            {
                var queries = new List<Lazy<IEnumerable<T>>>();

                // Counts the pages after the first: with 300 results and a page size of 128,
                // ceiling(172/128) is 2, so skips of 128 and 256 are queued.
                for (var i = 1; i <= Math.Ceiling((double)(total - MaxQueryResults) / MaxQueryResults); i++)
                {
                    queries.Add(query.Skip(i * MaxQueryResults).Lazily());
                }

                // All queued lazy queries go to the server in one round trip before any Value is
                // read.
                session.Advanced.Eagerly.ExecuteAllPendingLazyOperations();

                results.AddRange(queries.SelectMany(x => x.Value));
            }

            return results.AsQueryable();
        }

        /// <summary>
        /// Stream all results from the enumerator. This will automatically batch results for you.
        /// </summary>
        public static IEnumerable<T> StreamAll<T>(this IEnumerator<StreamResult<T>> enumerator)
        {
            while (enumerator.MoveNext())
                yield return enumerator.Current.Document;
        }
    }
}
