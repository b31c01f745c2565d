// Stand-in for the server side of RavenDB 2.5's UniqueConstraints bundle. A document whose metadata
// lists Ensure-Unique-Constraints entries ({Name, CaseInsensitive}, or a bare property name) is
// refused when another existing document already holds one of its values. For each value a
// constraint document "UniqueConstraints/<entity name>/<property>/<hex SHA-1 of value>" holds the
// owner's id in RelatedId (the client's LoadByUniqueConstraint builds the same key); it is written
// on put, and removed when the value changes or the owner is deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Raven.Abstractions.Data;
using Raven.Database;
using Raven.Database.Plugins;
using Raven.Json.Linq;

namespace Raven.Bundles.UniqueConstraints
{
	public class UniqueConstraintsPutTrigger : AbstractPutTrigger
	{
		public override VetoResult AllowPut(string key, RavenJObject document, RavenJObject metadata, TransactionInformation transactionInformation)
		{
			var violated = UniqueConstraintKeys.For(document, metadata)
				.Where(x => UniqueConstraintKeys.HeldByOther(Database, x.Value, key))
				.Select(x => x.Key)
				.Distinct()
				.ToArray();
			return violated.Length == 0
				? VetoResult.Allowed
				: VetoResult.Deny("Ensure unique constraint violated for fields: " + string.Join(", ", violated));
		}

		public override void OnPut(string key, RavenJObject document, RavenJObject metadata, TransactionInformation transactionInformation)
		{
			var keys = UniqueConstraintKeys.For(document, metadata).Select(x => x.Value).ToList();
			var previous = UniqueConstraintKeys.Stored(Database, key);
			if (previous != null)
			{
				foreach (var old in UniqueConstraintKeys.For(previous.DataAsJson, previous.Metadata).Select(x => x.Value))
				{
					if (!keys.Contains(old, StringComparer.OrdinalIgnoreCase) && UniqueConstraintKeys.IsOwner(Database, old, key))
						Database.Delete(old, null, transactionInformation);
				}
			}
			foreach (var constraint in keys.Where(x => !UniqueConstraintKeys.IsOwner(Database, x, key)))
				Database.Put(constraint, null, new RavenJObject { { "RelatedId", key } }, new RavenJObject(), transactionInformation);
		}
	}

	public class UniqueConstraintsDeleteTrigger : AbstractDeleteTrigger
	{
		public override void OnDelete(string key, TransactionInformation transactionInformation)
		{
			var stored = UniqueConstraintKeys.Stored(Database, key);
			if (stored == null)
				return;
			foreach (var constraint in UniqueConstraintKeys.For(stored.DataAsJson, stored.Metadata).Select(x => x.Value))
			{
				if (UniqueConstraintKeys.IsOwner(Database, constraint, key))
					Database.Delete(constraint, null, transactionInformation);
			}
		}
	}

	static class UniqueConstraintKeys
	{
		const string MetadataKey = "Ensure-Unique-Constraints";

		/// <summary>Pairs of constrained property name and constraint document key.</summary>
		public static IEnumerable<KeyValuePair<string, string>> For(RavenJObject document, RavenJObject metadata)
		{
			var constraints = metadata == null ? null : metadata[MetadataKey] as RavenJArray;
			if (constraints == null || document == null)
				yield break;
			var entityName = metadata.Value<string>("Raven-Entity-Name") ?? "";
			foreach (var constraint in constraints)
			{
				var config = constraint as RavenJObject;
				var name = config != null ? config.Value<string>("Name") : constraint.Value<string>();
				var caseInsensitive = config != null && (config.Value<bool?>("CaseInsensitive") ?? false);
				if (name == null)
					continue;
				var token = document[name];
				var values = token is RavenJArray ? (IEnumerable<RavenJToken>)token : new[] { token };
				foreach (var value in values.OfType<RavenJValue>().Where(x => x.Value != null).Select(x => x.Value<string>()))
				{
					if (value.Length == 0)
						continue;
					yield return new KeyValuePair<string, string>(name, "UniqueConstraints/" + entityName.ToLowerInvariant() + "/"
						+ name.ToLowerInvariant() + "/" + Hash(caseInsensitive ? value.ToLowerInvariant() : value));
				}
			}
		}

		/// <summary>Hex SHA-1 of the value's UTF-8 bytes: document keys ignore case, the value may not.</summary>
		static string Hash(string value)
		{
			using (var sha1 = SHA1.Create())
				return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(x => x.ToString("x2")));
		}

		/// <summary>Whether the value's constraint document names another document that still exists.</summary>
		public static bool HeldByOther(DocumentDatabase database, string constraintKey, string key)
		{
			var owner = Owner(database, constraintKey);
			return owner != null && !string.Equals(owner, key, StringComparison.OrdinalIgnoreCase) && Stored(database, owner) != null;
		}

		public static bool IsOwner(DocumentDatabase database, string constraintKey, string key)
		{
			return string.Equals(Owner(database, constraintKey), key, StringComparison.OrdinalIgnoreCase);
		}

		static string Owner(DocumentDatabase database, string constraintKey)
		{
			var constraint = Stored(database, constraintKey);
			return constraint == null ? null : constraint.DataAsJson.Value<string>("RelatedId");
		}

		/// <summary>Reads a document straight from storage, past the read triggers.</summary>
		public static JsonDocument Stored(DocumentDatabase database, string key)
		{
			JsonDocument document = null;
			database.TransactionalStorage.Batch(actions => document = actions.Documents.DocumentByKey(key, null));
			return document;
		}
	}
}
