/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the Asset document the row names and
 * projects it as AssetDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Assets;

namespace Velrania.Server.Core.Transformers
{
    /// <summary>
    /// It passes on every row it is given, so which assets a caller sees rests on the query over
    /// SecureItemsLookup.
    /// </summary>
    public class AssetTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public AssetTransformer()
        {
            // The anonymous object is matched to AssetDto by property name when read back, so
            // renaming a member here or on the DTO leaves that value at its default.
            TransformResults = results => from r in results
                                          let d = LoadDocument<Asset>(r.EntityId)
                                          select new
                                          {
                                              // Items and Infos are copied whole, so each result
                                              // carries the asset's full lists along with Size,
                                              // Created and Modified; unlike the activity
                                              // projection, no Tag is taken from the row.
                                              Id = r.EntityId,
                                              Name = d.Name,
                                              Description = d.Description,
                                              AssetType = d.AssetType,
                                              ContainerId = d.ContainerId,
                                              HubId = d.HubId,
                                              Items = d.Items,
                                              Infos = d.Infos,
                                              Size = d.Size,
                                              Created = d.Created,
                                              Modified = d.Modified
                                          };
        }
    }
}
