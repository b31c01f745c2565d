/*
 * Builds a multi-map index that turns each indicator data connection and each indicator into one
 * child entry, keyed by hub and the node it sits under. All three maps emit the same Result shape,
 * so the reduce can merge their rows and re-reduce its own output. Each group of hub and node
 * becomes one row holding the combined child list.
 */
using Velrania.Server.Core.Data;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using System.Linq;

namespace Velrania.Server.Indexes
{
    public class KpiHeirarchy : AbstractMultiMapIndexCreationTask<KpiHeirarchy.Result>
    {
        /// <summary>
        /// The maps and the reduce both produce this shape, so any field added here must be filled
        /// in all of them.
        /// </summary>
        public class Result
        {
            public string[] Children { get; set; }

            public string HubId { get; set; }

            public string Node { get; set; }
        }

        public KpiHeirarchy()
        {
            // Connections
            AddMap<DataConnection>(connections => from c in connections
                                                  where c.IsKpi
                                                  select new Result
                                                  {
                                                      // Each child is packed as one string, so an id "a1"
                                                      // named "Sales" at position 2 becomes "a1:Sales:2".
                                                      Children = new string[] { c.Id + ":" + c.Name + ":" + c.Index },
                                                      HubId = c.HubId,
                                                      Node = c.HubId
                                                  });

            // Top-level KPIs under their group
            AddMap<Kpi>(kpis => from k in kpis
                                where k.ParentId == null
                                select new Result
                                {
                                    // Indicators without a parent are keyed by GroupId, which
                                    // makes the group their node.
                                    Children = new string[] { k.Id + ":" + k.Name + ":" + k.Index },
                                    HubId = k.HubId,
                                    Node = k.GroupId
                                });

            // KPIs
            AddMap<Kpi>(kpis => from k in kpis
                                where k.ParentId != null
                                select new Result
                                {
                                    Children = new string[] { k.Id + ":" + k.Name + ":" + k.Index },
                                    HubId = k.HubId,
                                    Node = k.ParentId
                                });

            // Distinct drops only identical strings, so the same id with a changed name or
            // position still appears twice, and the child order is not sorted.
            Reduce = results => from r in results
                                group r by new
                                {
                                    // The key member is called ParentId but holds Node, for every
                                    // map.
                                    HubId = r.HubId,
                                    ParentId = r.Node
                                } into g
                                select new Result
                                {
                                    HubId = g.Key.HubId,
                                    Node = g.Key.ParentId,
                                    Children = g.SelectMany(x => x.Children).Distinct().ToArray()
                                };

            // HubId and Node are indexed so a query can fetch one node's children within a hub.
            Index(x => x.HubId, FieldIndexing.Default);
            Index(x => x.Node, FieldIndexing.Default);
        }
    }
}
