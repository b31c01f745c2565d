/*
 * Indexes activity records by entity, type and creation time, for exact-match filtering and
 * ordering by creation.
 */
using System;
using System.Linq;
using Raven.Abstractions;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;



namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class ActivityLookup : AbstractIndexCreationTask<Activity>
    {
        public ActivityLookup()
        {
            this.Map = activities => from a in activities
                                     select new { EntityId = a.EntityId, Type = a.Type, Created = a.Created };

            // Created sorts as text, following its stored string form.
            Sort(x => x.Created, SortOptions.String);

            Index(x => x.Created, FieldIndexing.Default);
            // EntityId and Type stay single whole terms, so queries must match them exactly.
            Index(x => x.EntityId, FieldIndexing.NotAnalyzed);
            Index(x => x.Type, FieldIndexing.NotAnalyzed);
        }
    }
}
