/*
 * Map-only index that makes dashboards queryable by DashboardGroupId, Guid or HubId. Query results
 * are the dashboard documents themselves.
 */
using System;
using System.Linq;

using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using Velrania.Server.Core;
using System.Linq.Expressions;
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Represents an index to find dashboards that belong to a group or have a specific GUID.
    /// </summary>
    [IndexOrTransformDepricated(28)]
    public class DashboardsByGroupIdOrGuid : AbstractIndexCreationTask<Core.Dashboard>
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public DashboardsByGroupIdOrGuid()
        {
            Map = dashboards =>
                 from d in dashboards
                 select new {
                     DashboardGroupId = d.DashboardGroupId,
                     Guid = d.Guid,
                     HubId = d.HubId
                 };

            // All three fields are indexed as whole untokenized terms, so filters must give the
            // exact id or GUID.
            Index(x => x.HubId, FieldIndexing.NotAnalyzed);
            Index(x => x.DashboardGroupId, FieldIndexing.NotAnalyzed);
            Index(x => x.Guid, FieldIndexing.NotAnalyzed);

            // HubId can still be searched, but its value is not kept in the index entries.
            Store(x => x.HubId, FieldStorage.No);
        }
    }
}
