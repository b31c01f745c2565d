// Stand-in for the triggers of RavenDB 2.5's Authorization bundle (server side), exported to the
// database through MEF by the base classes: a read, put or delete made for a user (request headers
// Raven-Authorization-User and -Operation) on a secured document is refused unless
// AuthorizationDecisions allows it. Requests that name no operation, and indexing, are not checked.
using Raven.Abstractions.Data;
using Raven.Database.Plugins;
using Raven.Json.Linq;

namespace Raven.Bundles.Authorization
{
	public class AuthorizationReadTrigger : AbstractReadTrigger
	{
		public override ReadVetoResult AllowRead(string key, RavenJObject metadata, ReadOperation operation, TransactionInformation transactionInformation)
		{
			string user, op;
			if (operation == ReadOperation.Index || !AuthorizationDecisions.TryGetRequestUser(out user, out op))
				return ReadVetoResult.Allowed;
			return AuthorizationDecisions.IsAllowed(Database, user, op, metadata)
				? ReadVetoResult.Allowed
				: ReadVetoResult.Deny(AuthorizationDecisions.Refusal(user, op, key));
		}
	}

	public class AuthorizationPutTrigger : AbstractPutTrigger
	{
		public override VetoResult AllowPut(string key, RavenJObject document, RavenJObject metadata, TransactionInformation transactionInformation)
		{
			string user, op;
			if (!AuthorizationDecisions.TryGetRequestUser(out user, out op))
				return VetoResult.Allowed;
			return AuthorizationDecisions.IsAllowed(Database, user, op, AuthorizationDecisions.StoredMetadata(Database, key))
				? VetoResult.Allowed
				: VetoResult.Deny(AuthorizationDecisions.Refusal(user, op, key));
		}
	}

	public class AuthorizationDeleteTrigger : AbstractDeleteTrigger
	{
		public override VetoResult AllowDelete(string key, TransactionInformation transactionInformation)
		{
			string user, op;
			if (!AuthorizationDecisions.TryGetRequestUser(out user, out op))
				return VetoResult.Allowed;
			return AuthorizationDecisions.IsAllowed(Database, user, op, AuthorizationDecisions.StoredMetadata(Database, key))
				? VetoResult.Allowed
				: VetoResult.Deny(AuthorizationDecisions.Refusal(user, op, key));
		}
	}
}
