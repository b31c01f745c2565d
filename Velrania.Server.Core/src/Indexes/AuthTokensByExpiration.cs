/*
 * Indexes authentication tokens on Created alone, so tokens can be queried or sorted by creation
 * time, such as older than a cutoff.
 */
using System.Linq;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using Raven.Client.Linq;

using Velrania.Server.Core;

namespace Velrania.Server.Indexes
{
    public class AuthTokensByExpiration : AbstractIndexCreationTask<AuthenticationToken>
    {
        public AuthTokensByExpiration()
        {
            Map = tokens => from t in tokens select new { t.Created };
        }
    }
}
