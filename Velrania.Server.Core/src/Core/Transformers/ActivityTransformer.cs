/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the Activity document the row names and
 * projects it as ActivityDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Transformers
{
    /// <summary>
    /// Works only on query results typed as SecureItemsLookup.Result and drops no rows, so which
    /// activities come back is decided by the query over that lookup.
    /// </summary>
    public class ActivityTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public ActivityTransformer()
        {
            // RavenDB runs this expression on the server, so LoadDocument needs no extra round
            // trip per row, and an edit takes effect only after the transformer is put to the
            // store again.
            TransformResults = results => from r in results
                                          let d = LoadDocument<Activity>(r.EntityId)
                                          select new
                                          {
                                              // Two ids meet here: Id is the activity's own id
                                              // from the row, while EntityId below is the id of
                                              // the entity the activity is about, read from the
                                              // document; Tag also comes from the row.
                                              Id = r.EntityId,
                                              Text = d.Text,
                                              State = d.State,
                                              Type = d.Type,
                                              EntityType = d.EntityType,
                                              EntityId = d.EntityId,
                                              EntityName = d.EntityName,
                                              EntityAuthorizationPath = d.EntityAuthorizationPath,
                                              AuthorId = d.AuthorId,
                                              AuthorName = d.AuthorName,
                                              HubId = d.HubId,
                                              Created = d.Created,
                                              Tag = r.Tag
                                          };
        }
    }
}
