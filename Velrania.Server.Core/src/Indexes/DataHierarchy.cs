/*
 * Builds a RavenDB multi-map index that records, for each hub and parent node, the list of that
 * node's children. Containers are listed under their parent, non-KPI connections under their
 * container, and non-KPI views under their connection. Document views also list each data item
 * under a "viewId:documentName" node. Each map emits one child per entry, and the reduce merges
 * all entries sharing a hub and node into one distinct array, which queries then filter by HubId
 * and Node.
 */
using Velrania.Server.Core.Data;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using System.Linq;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// This index hierarchically represents the imported server objects
    /// for easier querying as sub-objects are included in their parent object.
    /// </summary>
    public class DataHierarchy : AbstractMultiMapIndexCreationTask<DataHierarchy.Result>
    {
        /// <summary>
        /// This shape is both the map output and the reduce output, so every map must fill all
        /// three properties in the same way.
        /// </summary>
        public class Result
        {
            public string[] Children { get; set; }
            public string HubId { get; set; }
            public string Node { get; set; }
        }

        public DataHierarchy()
        {
            AddMap<DataContainer>(
                containers => from c in containers
                              select new DataHierarchy.Result
                              {
                                  // Child strings are colon-joined, and their field count depends
                                  // on the kind of child: two for containers, three for
                                  // connections and four or five for views, so readers must split
                                  // them by kind.
                                  Children = new[] { c.Id + ":" + c.Name },
                                  HubId = c.HubId,
                                  Node = c.ParentId
                              }
            );

            AddMap<DataConnection>(
                connections => from c in connections
                               where c.IsKpi == false
                               select new DataHierarchy.Result
                               {
                                   Children = new[] { c.Id + ":" + c.Name + ":" + c.DataType },
                                   HubId = c.HubId,
                                   Node = c.ContainerId
                               }
            );



            // Emits one child per data item. A view with three items yields three children that
            // differ only in the trailing item Guid, while a view with no items yields nothing
            // here.
            AddMap<DataView>(
                views => from v in views
                        from i in v.DataItems
                        where !v.ContainsDocuments
                        where v.KpiId == null
                        select new DataHierarchy.Result
                        {
                            Children = new[] {
                                v.Id + ":" + v.DataConnectionId + ":" + v.Name + ":" + v.DataType + ":" + i.Guid
                            },
                            HubId = v.HubId,
                            Node = v.DataConnectionId
                        }
            );

            // Items of the same document produce identical strings, which the reduce's Distinct
            // collapses into one child per document.
            AddMap<DataView>(
                views => from v in views
                         from d in v.DataItems
                         where v.ContainsDocuments 
                         where v.KpiId == null
                         select new DataHierarchy.Result
                         {
                             Children = new[] {
                                v.Id + ":" + v.DataConnectionId + ":" + d.DocumentName + ":" + v.DataType
                            },
                             HubId = v.HubId,
                             Node = v.DataConnectionId
                         }
            );

            // Covers the item-less case that the map above skips, so such a view still appears
            // under its connection.
            AddMap<DataView>(
                views => from v in views
                         where v.ContainsDocuments == false
                               && v.DataItems.Count == 0
                         where v.KpiId == null
                         select new DataHierarchy.Result
                         {
                             Children = new[] {
                                v.Id + ":" + v.DataConnectionId + ":" + v.Name + ":" + v.DataType
                            },
                             HubId = v.HubId,
                             Node = v.DataConnectionId
                         }
            );

            AddMap<DataView>(
                views => from v in views
                         from i in v.DataItems
                         where v.ContainsDocuments
                         where v.KpiId == null
                         select new DataHierarchy.Result
                         {
                             // The node is built from the view Id and document name, the same
                             // values emitted at the front and middle of the document children
                             // above. The "table/" prefix sets these item entries apart from view
                             // entries.
                             Children = new[] {  "table/" + i.Guid + ":" +
                                 v.DataConnectionId + ":" + i.Name + ":" + v.DataType },
                             HubId = v.HubId,
                             Node = v.Id + ":" + i.DocumentName
                         }
            );


            // The reduce returns the map shape so that its output can be reduced again.
            Reduce = results => from r in results
                                group r by new { r.HubId, ParentId = r.Node } into g
                                select new DataHierarchy.Result
                                {
                                    HubId = g.Key.HubId,
                                    Node = g.Key.ParentId,
                                    Children = g.SelectMany(x => x.Children).Distinct().ToArray()
                                };


            // HubId and Node are the fields callers query on.
            Index(x => x.HubId, FieldIndexing.Default);
            Index(x => x.Node, FieldIndexing.Default);
        }
    }
}
