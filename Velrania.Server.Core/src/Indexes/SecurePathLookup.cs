/*
 * Declares a RavenDB multi-map index whose rows record, for a path and operation, a GrantedBy
 * value and the user ids it applies to.
 */
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    public class SecurePathLookup : AbstractMultiMapIndexCreationTask<SecurePathLookup.Result>
    {
        /// <summary>
        /// One row per path and operation of the AuthorizationsAllowed entries of any document. An
        /// operator that is a user id stands for itself; any other operator (a security group or a
        /// user group) is resolved to the UserIds list of that document.
        /// </summary>
        public override IndexDefinition CreateIndexDefinition()
        {
            return new IndexDefinition
            {
                Map = @"from doc in docs from a in doc.AuthorizationsAllowed select new { Path = a.Path, Operation = a.Operation, GrantedBy = a.GrantedBy, UserIds = a.Operator.StartsWith(""user/"") ? new object[] { a.Operator } : LoadDocument(a.Operator).UserIds };",
                Reduce = @"from r in results group r by new { r.Path, r.Operation } into g select new { Path = g.Key.Path, Operation = g.Key.Operation, GrantedBy = g.First().GrantedBy, UserIds = g.SelectMany(x => x.UserIds).Distinct() };"
            };
        }

        public class Result
        {
            public string GrantedBy { get; set; }
            public string Operation { get; set; }
            public string Path { get; set; }
            public string[] UserIds { get; set; }
        }
    }
}
