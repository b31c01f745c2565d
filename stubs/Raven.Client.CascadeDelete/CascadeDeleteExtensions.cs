// Stand-in for the client side of a RavenDB 2.5 cascade-delete bundle: keeps the lists of child
// document ids and attachment keys in the entity's metadata (Raven-Cascade-Delete-Documents and
// Raven-Cascade-Delete-Attachments, saved with the entity on SaveChanges). The delete trigger in
// stubs/Raven.Bundles.CascadeDelete deletes the listed children with the document. Declared in
// namespace Raven.Client so that the callers, which import it, need no other using.
using System.Collections.Generic;
using System.Linq;
using Raven.Client.Document;
using Raven.Json.Linq;

namespace Raven.Client
{
	public static class CascadeDeleteExtensions
	{
		const string DocumentsMetadataKey = "Raven-Cascade-Delete-Documents";
		const string AttachmentsMetadataKey = "Raven-Cascade-Delete-Attachments";

		public static void AddCascadingChildDocuments(this ISyncAdvancedSessionOperation advanced, object entity, string id)
		{
			Change(advanced, entity, DocumentsMetadataKey, new[] { id }, true);
		}

		public static void AddCascadingChildDocuments(this ISyncAdvancedSessionOperation advanced, object entity, IEnumerable<string> ids)
		{
			Change(advanced, entity, DocumentsMetadataKey, ids, true);
		}

		public static void RemoveCascadingChildDocuments(this ISyncAdvancedSessionOperation advanced, object entity, string id)
		{
			Change(advanced, entity, DocumentsMetadataKey, new[] { id }, false);
		}

		public static void RemoveCascadingChildDocuments(this ISyncAdvancedSessionOperation advanced, object entity, IEnumerable<string> ids)
		{
			Change(advanced, entity, DocumentsMetadataKey, ids, false);
		}

		public static void AddCascadingChildAttachments(this ISyncAdvancedSessionOperation advanced, object entity, string key)
		{
			Change(advanced, entity, AttachmentsMetadataKey, new[] { key }, true);
		}

		public static void AddCascadingChildAttachments(this ISyncAdvancedSessionOperation advanced, object entity, IEnumerable<string> keys)
		{
			Change(advanced, entity, AttachmentsMetadataKey, keys, true);
		}

		public static void RemoveCascadingChildAttachments(this ISyncAdvancedSessionOperation advanced, object entity, string key)
		{
			Change(advanced, entity, AttachmentsMetadataKey, new[] { key }, false);
		}

		public static void RemoveCascadingChildAttachments(this ISyncAdvancedSessionOperation advanced, object entity, IEnumerable<string> keys)
		{
			Change(advanced, entity, AttachmentsMetadataKey, keys, false);
		}

		/// <summary>Deletes the attachments now and drops them from the entity's cascade list.</summary>
		public static void DeleteAttachments(this ISyncAdvancedSessionOperation advanced, IEnumerable<string> keys, object entity)
		{
			var list = keys.ToList();
			var session = advanced as DocumentSession;
			var commands = session != null ? session.DatabaseCommands : advanced.DocumentStore.DatabaseCommands;
			foreach (var key in list)
				commands.DeleteAttachment(key, null);
			Change(advanced, entity, AttachmentsMetadataKey, list, false);
		}

		static void Change(ISyncAdvancedSessionOperation advanced, object entity, string metadataKey, IEnumerable<string> values, bool add)
		{
			var metadata = advanced.GetMetadataFor(entity);
			var current = metadata[metadataKey] is RavenJArray ? ((RavenJArray)metadata[metadataKey]).Values<string>().ToList() : new List<string>();
			var changed = add ? current.Union(values).ToList() : current.Except(values).ToList();
			metadata[metadataKey] = new RavenJArray(changed.Select(x => new RavenJValue(x)));
		}
	}
}
