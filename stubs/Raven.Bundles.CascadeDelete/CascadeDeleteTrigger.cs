// Stand-in for the server side of a RavenDB 2.5 cascade-delete bundle: deleting a document also
// deletes the documents listed in its Raven-Cascade-Delete-Documents metadata (and, in turn, their
// own children) and the attachments listed in Raven-Cascade-Delete-Attachments. The lists are kept
// by the client extensions in stubs/Raven.Client.CascadeDelete.
using System;
using System.Collections.Generic;
using System.Linq;
using Raven.Abstractions.Data;
using Raven.Database.Plugins;
using Raven.Json.Linq;

namespace Raven.Bundles.CascadeDelete
{
	public class CascadeDeleteTrigger : AbstractDeleteTrigger
	{
		/// <summary>Documents being deleted on this thread, so that children listing their parent end the cascade.</summary>
		[ThreadStatic]
		static HashSet<string> deleting;

		public override void OnDelete(string key, TransactionInformation transactionInformation)
		{
			JsonDocumentMetadata stored = null;
			Database.TransactionalStorage.Batch(actions => stored = actions.Documents.DocumentMetadataByKey(key, null));
			if (stored == null)
				return;

			var outermost = deleting == null;
			if (outermost)
				deleting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			deleting.Add(key);
			try
			{
				foreach (var child in Listed(stored.Metadata, "Raven-Cascade-Delete-Documents").Where(x => !deleting.Contains(x)))
					Database.Delete(child, null, transactionInformation);
				foreach (var attachment in Listed(stored.Metadata, "Raven-Cascade-Delete-Attachments"))
					Database.DeleteStatic(attachment, null);
			}
			finally
			{
				if (outermost)
					deleting = null;
			}
		}

		static IEnumerable<string> Listed(RavenJObject metadata, string metadataKey)
		{
			var list = metadata[metadataKey] as RavenJArray;
			return list == null ? Enumerable.Empty<string>() : list.Values<string>().Where(x => !string.IsNullOrEmpty(x)).ToList();
		}
	}
}
