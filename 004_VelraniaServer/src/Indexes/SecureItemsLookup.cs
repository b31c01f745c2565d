/*
 * Declares a RavenDB multi-map index whose result rows pair an entity's id, type and tag with an
 * authorization path.
 */
using Velrania.Server.Models;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    public class SecureItemsLookup : AbstractMultiMapIndexCreationTask<SecureItemsLookup.Result>
    {
        public class Result
        {
            public string AuthorizationPath { get; set; }
            public string EntityId { get; set; }
            public string EntityType { get; set; }
            public string Tag { get; set; }
        }
    }
}
