/*
 * Builds a RavenDB multi-map/reduce index that flattens the data items of data views and
 * dashboards into one DataItems.Result shape and then merges the rows that describe the same item.
 * Three maps feed one reduce: plain views, KPI views and dashboards each project their nested
 * items. The reduce groups those rows by their identity fields. The index then declares which
 * fields can be queried and stores Hash in the index itself.
 */
namespace Velrania.Server.Indexes
{
    using System;
    using System.Linq;
    using Velrania.Server.Core.Data;
    using Raven.Abstractions.Indexing;
    using Raven.Client.Indexes;

    public class DataItemsLookup : AbstractMultiMapIndexCreationTask<DataItems.Result>
    {
        public DataItemsLookup()
        {
            // Views with no KpiId copy the item's own Name and DocumentName, and use the view's
            // DataConnectionId as the container.
            this.AddMap<Core.Data.DataView>(views => views
                .SelectMany(v => v.DataItems, (v, di) => new { v, di })
                .Where(m => m.v.KpiId == null)
                .Select(m => new DataItems.Result {
                    Data = null,
                    Guid = m.di.Guid,
                    UserId = m.di.UserId,
                    Modified = m.di.Modified,
                    Name = m.di.Name,
                    DataType = m.di.DataType,
                    DocumentName = m.di.DocumentName,
                    ContainerId = m.v.DataConnectionId,
                    ViewId = m.v.Id,
                    IsRealtime = m.v.IsRealtime,
                    HubId = m.v.HubId,
                    Hash = m.di.Hash
                })
            );

            // For KPI views the fields take different sources: DocumentName is the view name, Name
            // is KpiType and ContainerId is KpiId. Because both view maps filter on KpiId, each
            // view feeds exactly one of them.
            this.AddMap<Core.Data.DataView>(views => views
                .SelectMany(v => v.DataItems, (v, di) => new { v, di })
                .Where(m => m.v.KpiId != null)
                .Select(m => new DataItems.Result {
                    Data = null,
                    Guid = m.di.Guid,
                    UserId = m.di.UserId,
                    Modified = m.di.Modified,
                    DocumentName = m.v.Name,
                    DataType = m.di.DataType,
                    Name = m.v.KpiType,
                    ContainerId = m.v.KpiId,
                    ViewId = m.v.Id,
                    IsRealtime = m.v.IsRealtime,
                    HubId = m.v.HubId,
                    Hash = m.di.Hash
                })
            );

            // Dashboard items take the dashboard's Modified and have no user, view or document
            // name; they are always typed "disconnected" and are never realtime.
            this.AddMap<Velrania.Server.Core.Dashboard>(dashboards => dashboards
                .SelectMany(d => d.Data, (d, di) => new DataItems.Result {
                    Data = null,
                    Guid = di.Guid,
                    Modified = d.Modified,
                    UserId = null,
                    Name = di.Name,
                    DataType = "disconnected",
                    DocumentName = null,
                    ContainerId = d.Id,
                    ViewId = null,
                    IsRealtime = false,
                    HubId = d.HubId,
                    Hash = di.Hash
                })
            );

            // Rows with the same Guid, UserId, Name, DocumentName, ContainerId and HubId merge
            // into one. For example, an item shown in two views of one connection, only one of
            // them realtime, yields one row with IsRealtime true. Its ViewId, DataType, Modified
            // and Hash come from the group's first row.
            this.Reduce = results => results
                .GroupBy(r => new { 
                    r.Guid, 
                    r.UserId, 
                    r.Name, 
                    r.DocumentName, 
                    r.ContainerId, 
                    r.HubId 
                })
                .Select(g => new DataItems.Result()
                {
                    Guid = g.Key.Guid,
                    UserId = g.Key.UserId,
                    Name = g.Key.Name,
                    DataType = g.First().DataType,
                    Data = null,
                    Modified = g.First().Modified,
                    DocumentName = g.Key.DocumentName,
                    ContainerId = g.Key.ContainerId,
                    ViewId = g.First().ViewId,
                    IsRealtime = g.Any(x => x.IsRealtime),
                    HubId = g.Key.HubId,
                    Hash = g.First().Hash
                });            

            // UserId is not analyzed, so a lookup must match the whole value exactly.
            this.Index(x => x.UserId, FieldIndexing.NotAnalyzed);
            this.Index(x => x.Guid, FieldIndexing.Default);
            this.Index(x => x.DocumentName, FieldIndexing.Default);
            this.Index(x => x.ContainerId, FieldIndexing.Default);
            this.Index(x => x.ViewId, FieldIndexing.Default);
            this.Index(x => x.HubId, FieldIndexing.Default);
            this.Index(x => x.IsRealtime, FieldIndexing.Default);
            this.Store(x => x.Hash, FieldStorage.Yes);
        }        
    }
}
