/*
 * A map-reduce index: the map reads each document's authorization metadata permissions, and the
 * reduce groups rows by item, note and operation, so identical repeated permissions yield one
 * result.
 */
using Raven.Abstractions.Data;
using Raven.Client.Indexes;
using System.Linq;
using Raven.Abstractions.Indexing;

namespace Velrania.Server.Indexes
{
	public class ExplicitPermissionSearch : AbstractIndexCreationTask<object, ExplicitPermissionSearch.Result>
	{
		public override IndexDefinition CreateIndexDefinition()
		{
			// The map and reduce are query strings run on the server, and the reduce must output
			// the same three fields as the map.
			return new IndexDefinition
			{
				Map = @"from doc in docs from perm in doc[""@metadata""][""Raven-Document-Authorization""][""Permissions""] where perm[""Note""] != null select new { EntityId = doc.Id, Note = perm[""Note""], Operation = perm[""Operation""] };",
				Reduce = @"from r in results group r by new { EntityId = r.EntityId, Note = r.Note, Operation = r.Operation } into g select new { EntityId = g.Key.EntityId, Note = g.Key.Note, Operation = g.Key.Operation };",
				Stores =
				{
					{ "Note", FieldStorage.Yes }
				}
			};
		}

		public class Result
		{
			public string EntityId { get; set; }
			/// <summary>
			/// Note is the only stored field, so queries can return its value from the index
			/// itself.
			/// </summary>
			public string Note { get; set; }
			public string Operation { get; set; }
		}
	}
}
