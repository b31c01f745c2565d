// Stand-in for the permission evaluation of RavenDB 2.5's Authorization bundle (server side).
// A document is secured when its metadata holds Raven-Document-Authorization {Tags, Permissions}.
// A user may perform an operation on it when the highest-priority matching entries all allow it;
// entries match from two sources:
//  - the document's own Permissions naming the user (User) or one of the user's roles (Role);
//  - the Permissions of the user document and of each role document in its Roles list, for the
//    operation, when each of the entry's Tags starts one of the document's Tags (no tags: any).
// No matching entry means not allowed. Documents without that metadata are not secured.
// The client stub (stubs/Raven.Client.Authorization) writes these shapes and sends the headers.
using System;
using System.Collections.Generic;
using System.Linq;
using Raven.Abstractions.Data;
using Raven.Database;
using Raven.Database.Server;
using Raven.Json.Linq;

namespace Raven.Bundles.Authorization
{
	static class AuthorizationDecisions
	{
		const string MetadataKey = "Raven-Document-Authorization";
		const string UserHeader = "Raven-Authorization-User";
		const string OperationHeader = "Raven-Authorization-Operation";

		/// <summary>
		/// The user and operation the current request is made for, if it names an operation; a
		/// request naming an operation without a user is made for nobody, who holds no permission.
		/// </summary>
		public static bool TryGetRequestUser(out string user, out string operation)
		{
			var headers = CurrentOperationContext.Headers.Value;
			user = headers == null ? null : headers[UserHeader];
			operation = headers == null ? null : headers[OperationHeader];
			return !string.IsNullOrEmpty(operation);
		}

		public static bool IsAllowed(DocumentDatabase database, string userId, string operation, RavenJObject documentMetadata)
		{
			var auth = documentMetadata == null ? null : documentMetadata[MetadataKey] as RavenJObject;
			if (auth == null)
				return true;

			var documentTags = Strings(auth["Tags"]);
			var user = Load(database, userId);
			var roles = user == null ? new List<string>() : Strings(user["Roles"]);
			var decisions = new List<RavenJObject>();

			foreach (var permission in Objects(auth["Permissions"]).Where(x => IsFor(x, operation)))
			{
				var forUser = permission.Value<string>("User");
				var forRole = permission.Value<string>("Role");
				if ((forUser != null && string.Equals(forUser, userId, StringComparison.OrdinalIgnoreCase))
					|| (forRole != null && roles.Contains(forRole, StringComparer.OrdinalIgnoreCase)))
					decisions.Add(permission);
			}

			var holders = new[] { user }.Concat(roles.Select(x => Load(database, x))).Where(x => x != null);
			foreach (var permission in holders.SelectMany(x => Objects(x["Permissions"])).Where(x => IsFor(x, operation)))
			{
				if (Strings(permission["Tags"]).All(tag => documentTags.Any(x => x.StartsWith(tag, StringComparison.OrdinalIgnoreCase))))
					decisions.Add(permission);
			}

			if (decisions.Count == 0)
				return false;

			var top = decisions.Max(x => x.Value<int?>("Priority") ?? 0);
			return decisions.Where(x => (x.Value<int?>("Priority") ?? 0) == top).All(x => x.Value<bool?>("Allow") ?? false);
		}

		static bool IsFor(RavenJObject permission, string operation)
		{
			return string.Equals(permission.Value<string>("Operation"), operation, StringComparison.OrdinalIgnoreCase);
		}

		static List<string> Strings(RavenJToken token)
		{
			var array = token as RavenJArray;
			return array == null ? new List<string>() : array.Values<string>().Where(x => x != null).ToList();
		}

		static IEnumerable<RavenJObject> Objects(RavenJToken token)
		{
			var array = token as RavenJArray;
			return array == null ? Enumerable.Empty<RavenJObject>() : array.OfType<RavenJObject>();
		}

		/// <summary>Reads a user or role document straight from storage, past the read triggers.</summary>
		static RavenJObject Load(DocumentDatabase database, string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
			JsonDocument document = null;
			database.TransactionalStorage.Batch(actions => document = actions.Documents.DocumentByKey(key, null));
			return document == null ? null : document.DataAsJson;
		}

		/// <summary>The stored metadata of a document, or null when there is none.</summary>
		public static RavenJObject StoredMetadata(DocumentDatabase database, string key)
		{
			JsonDocumentMetadata metadata = null;
			database.TransactionalStorage.Batch(actions => metadata = actions.Documents.DocumentMetadataByKey(key, null));
			return metadata == null ? null : metadata.Metadata;
		}

		public static string Refusal(string user, string operation, string key)
		{
			return string.Format("Operation '{0}' on document '{1}' is not allowed for '{2}'.", operation, key, user);
		}
	}
}
