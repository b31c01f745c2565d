/*
 * Builds a RavenDB multi-map/reduce index that flattens the data items nested in data views and
 * dashboards into one flat Result row per item. Three maps each emit the same Result shape: items
 * from plain data views, items from KPI views, and items from dashboards. The reduce step then
 * merges rows that share an identity and a location, and the field settings at the end control how
 * the merged rows can be queried.
 */
using System;
using System.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Data;
using Raven.Abstractions.Indexing;
using Raven.Client.Exceptions;
using Raven.Client.Indexes;
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class DataItems : AbstractMultiMapIndexCreationTask<DataItems.Result>
    {
        /// <summary>
        /// A row extends the stored DataItem with the location of the source that held it, so a
        /// query can filter items by container, view or hub.
        /// </summary>
        public class Result : DataItem
        {
            /// <summary>
            /// Holds a different id depending on the map: a data connection id for plain views, a
            /// KPI id for KPI views, and a dashboard document id for dashboards.
            /// </summary>
            public string ContainerId { get; set; }
            public string ViewId { get; set; }
            public string HubId { get; set; }
            public string Hash { get; set; }
        }

        public DataItems()
        {
            // This first map handles views without a KpiId, where each item keeps its own Name,
            // DataType and DocumentName.
            AddMap<DataView>(views => from v in views
                                                    from di in v.DataItems
                                                    select new
                                                        {
                                                            // Each item is paired with its parent view so that
                                                            // the where clause can test the view after the
                                                            // nested DataItems collection has been flattened.
                                                            di,
                                                            v
                                                        }
                                                        into x
                                                        where x.v.KpiId == null
                                                        select new Result
                                                        {
                                                            Data = x.di.Data


                                                            , Guid = x.di.Guid
                                                            , UserId = x.di.UserId
                                                            , Modified = x.di.Modified

                                                            , Name = x.di.Name
                                                            , DataType = x.di.DataType
                                                            , DocumentName = x.di.DocumentName

                                                            , ContainerId = x.v.DataConnectionId
                                                            , ViewId = x.v.Id
                                                            , IsRealtime = x.v.IsRealtime
                                                            , HubId = x.v.HubId
                                                        });
            // This second map handles KPI views. The item's Name and DocumentName are replaced by
            // the view's KpiType and Name, so every item in one KPI view carries the same names
            // and groups by the KPI instead of by the item.
            AddMap<DataView>(views => from v in views
                                                    from di in v.DataItems
                                                    select new
                                                    {
                                                        di,
                                                        v
                                                    }
                                                        into x
                                                        where x.v.KpiId != null
                                                        select new Result
                                                        {
                                                            Data = x.di.Data

                                                            , Guid = x.di.Guid
                                                            , UserId = x.di.UserId
                                                            , Modified = x.di.Modified

                                                            , DocumentName = x.v.Name
                                                            , DataType = x.di.DataType
                                                            , Name = x.v.KpiType

                                                            , ContainerId = x.v.KpiId
                                                            , ViewId = x.v.Id
                                                            , IsRealtime = x.v.IsRealtime
                                                            , HubId = x.v.HubId
                                                        });
            // Dashboards have no view or owner, so ViewId and UserId are null and IsRealtime is
            // false. DataType is fixed to "disconnected", and Modified comes from the dashboard
            // rather than from the item.
            AddMap<Dashboard>(dashboards => from d in dashboards
                                                          from di in d.Data
                                                          select new Result
                                                          {
                                                              Data = di.Data

                                                              , Guid = di.Guid
                                                              , Modified = d.Modified
                                                              , UserId = null

                                                              , Name = di.Name
                                                              , DataType = "disconnected"
                                                              , DocumentName = null

                                                              , ContainerId = d.Id
                                                              , ViewId = null
                                                              , IsRealtime = false
                                                              , HubId = d.HubId
                                                          });
            // The reduce output must keep the map's Result shape, because RavenDB may run the
            // reduce again on rows it has already reduced. Because ContainerId and HubId are part
            // of the key, the same Guid under two containers stays as two rows.
            Reduce = results => from r in results
                                               group r by new
                                               {
                                                   r.Guid,
                                                   r.UserId,
                                                   r.Name,
                                                   r.DocumentName,
                                                   r.ContainerId,
                                                   r.HubId
                                               }
                                                   into g
                                                   select new Result
                                                   {
                                                       // Fields outside the key come from whichever row is
                                                       // first in the group, so DataType, Data, Modified
                                                       // and ViewId may be taken from any one source. For
                                                       // example, one item found in a non-realtime view and
                                                       // in a realtime view of the same connection becomes
                                                       // a single row with IsRealtime true, and that row
                                                       // shows only one of the two view ids.
                                                       Guid = g.Key.Guid,
                                                       UserId = g.Key.UserId,
                                                       Name = g.Key.Name,
                                                       DataType = g.First().DataType,
                                                       Data = g.First().Data,
                                                       Modified = g.First().Modified,
                                                       DocumentName = g.Key.DocumentName,
                                                       ContainerId = g.Key.ContainerId,
                                                       ViewId = g.First().ViewId,
                                                       IsRealtime = g.Any(x => x.IsRealtime),
                                                       HubId = g.Key.HubId
                                                   };
            // NotAnalyzed stores UserId as one exact term, so it matches only whole, exact values.
            // The remaining fields keep the Default indexing setting.
            Index(x => x.UserId, FieldIndexing.NotAnalyzed);
            Index(x => x.Guid, FieldIndexing.Default);
            Index(x => x.DocumentName, FieldIndexing.Default);
            Index(x => x.ContainerId, FieldIndexing.Default);
            Index(x => x.ViewId, FieldIndexing.Default);
            Index(x => x.HubId, FieldIndexing.Default);
            // Indexing the merged IsRealtime flag lets queries select items that at least one of
            // their sources reports as realtime.
            Index(x => x.IsRealtime, FieldIndexing.Default);
        }
    }
}
