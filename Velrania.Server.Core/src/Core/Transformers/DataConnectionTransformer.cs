/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the DataConnection document the row names and
 * projects it as DataConnectionDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Transformers
{
    /// <summary>
    /// Each result stands for one lookup row; no rows are dropped here, so access limits rest on
    /// the query over SecureItemsLookup.
    /// </summary>
    public class DataConnectionTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public DataConnectionTransformer()
        {
            // Properties is copied whole, so every entry the document holds in it reaches the
            // caller of DataConnectionDto.
            TransformResults = results => from r in results
                                          let d = LoadDocument<DataConnection>(r.EntityId)
                                          select new
                                          {
                                              // HubId is read straight from the document's HubId,
                                              // unlike UserGroupTransformer, which fills HubId
                                              // from OwningId.
                                              Id = r.EntityId,
                                              DataType = d.DataType,
                                              Properties = d.Properties,
                                              Name = d.Name,
                                              HubId = d.HubId,
                                              ContainerId = d.ContainerId,
                                              Culture = d.Culture,
                                              Index = d.Index
                                          };
        }
    }
}
