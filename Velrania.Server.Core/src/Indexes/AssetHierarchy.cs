/*
 * Builds a map-reduce index over containers and assets that lists each folder's direct children
 * per hub. Both maps emit one entry per item, keyed by its parent container id and carrying a
 * single "id:name" child. The reduce merges the entries that share a hub, parent and asset type.
 * Items whose parent id starts with "dashboard/" are left out, and items with a null parent form
 * the top level.
 */
using System;
using System.Linq;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using Raven.Client.Linq;

using Velrania.Server.Core.Assets;

namespace Velrania.Server.Indexes
{
    public class AssetHierarchy : AbstractMultiMapIndexCreationTask<AssetHierarchy.Result>
    {
        public class Result
        {
            public string AssetType { get; set; }
            public string[] Children { get; set; }
            public string HubId { get; set; }
            public string Node { get; set; }
        }

        public AssetHierarchy()
        {
            // The null test comes first, so top-level containers with no parent are kept.
            AddMap<AssetContainer>(
                containers => from c in containers
                              where c.ContainerId == null || !c.ContainerId.StartsWith("dashboard/")
                              select new Result()
                              {
                                  // A one-element array gives map output the same shape as reduce
                                  // output, since the reduce can run again on its own results.
                                  Children = new string[] { c.Id + ":" + c.Name },
                                  HubId = c.HubId,
                                  Node = c.ContainerId,
                                  AssetType = c.AssetType
                              });

            // Assets map to the same shape as containers, so both appear as children of one
            // folder.
            AddMap<Asset>(
                assets => from a in assets
                          where a.ContainerId == null || !a.ContainerId.StartsWith("dashboard/")
                          select new Result()
                          {
                              Children = new string[] { a.Id + ":" + a.Name },
                              HubId = a.HubId,
                              Node = a.ContainerId,
                              AssetType = a.AssetType
                          });

            // Do final aggregation at the level of Node (using the parentId).
            // In each group collect all children nodes so that they can be 
            // reduced to paths later.
            Reduce = results => from r in results
                                group r by new { r.HubId, ParentId = r.Node, r.AssetType } into g
                                select new Result()
                                {
                                    HubId = g.Key.HubId,
                                    Node = g.Key.ParentId,
                                    Children = g.SelectMany(x => x.Children).Distinct().ToArray(),
                                    AssetType = g.Key.AssetType
                                };

            // Only these three fields are indexed for queries; Children is stored, not searched.
            Index(x => x.HubId, FieldIndexing.Default);
            Index(x => x.Node, FieldIndexing.Default);
            Index(x => x.AssetType, FieldIndexing.Default);
        }
    }
}
