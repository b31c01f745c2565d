/*
 * Declares a RavenDB multi-map index whose rows record, for a path and operation, a GrantedBy
 * value and the user ids it applies to.
 */
using Velrania.Server.Models;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    public class SecurePathLookup : AbstractMultiMapIndexCreationTask<SecurePathLookup.Result>
    {
        public class Result
        {
            public string GrantedBy { get; set; }
            public string Operation { get; set; }
            public string Path { get; set; }
            public string[] UserIds { get; set; }
        }
    }
}
