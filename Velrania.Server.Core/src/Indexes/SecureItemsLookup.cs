/*
 * Declares a RavenDB multi-map index whose result rows pair an entity's id, type and tag with an
 * authorization path.
 */
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    public class SecureItemsLookup : AbstractMultiMapIndexCreationTask<SecureItemsLookup.Result>
    {
        /// <summary>
        /// One row per document that carries an AuthorizationPath; EntityType is the document's
        /// collection name (Users, Dashboards, ...) and Tag its AuthorizationTag. The reduce keeps
        /// one row per document, so queries and transformers read the rows themselves.
        /// </summary>
        public override IndexDefinition CreateIndexDefinition()
        {
            return new IndexDefinition
            {
                Map = @"from doc in docs where doc.AuthorizationPath != null select new { EntityId = doc.__document_id, EntityType = doc[""@metadata""][""Raven-Entity-Name""], AuthorizationPath = doc.AuthorizationPath, Tag = doc.AuthorizationTag };",
                Reduce = @"from r in results group r by r.EntityId into g select new { EntityId = g.Key, EntityType = g.First().EntityType, AuthorizationPath = g.First().AuthorizationPath, Tag = g.First().Tag };"
            };
        }

        public class Result
        {
            public string AuthorizationPath { get; set; }
            public string EntityId { get; set; }
            public string EntityType { get; set; }
            public string Tag { get; set; }
        }
    }
}
