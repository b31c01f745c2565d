/*
 * Defines a map-only index over checkout records that holds each checkout's id and creation time.
 */
using Velrania.Server.Core;
using Raven.Abstractions.Indexing;
using System.Linq;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Represents an index of data views that are checked out, so we can find ones that have been abandoned.
    /// </summary>
    public class CheckedOutDataViews : Raven.Client.Indexes.AbstractIndexCreationTask<DataViewCheckout>
    {
        public CheckedOutDataViews()
        {
            this.Map = views => from v in views
                                select new {
                                    v.Id,
                                    v.Created
                                };

            this.Index(x => x.Id, FieldIndexing.NotAnalyzed);
            // Indexing Created lets queries pick checkouts created before a chosen time, which is
            // how stale ones are found.
            this.Index(x => x.Created, FieldIndexing.Default);
        }
    }
}
