/*
 * Holds one activity entry: its author and avatar, creation time, the entity and hub it concerns,
 * locations to open or manage it, a ReadOnly flag, text, type and a free-form State string map.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class Activity
	{
		public string AuthorId { get; set; }
		public string AuthorName { get; set; }
		public string AvatarLocation { get; set; }
		public DateTime Created { get; set; }
		public string EntityId { get; set; }
		public string EntityName { get; set; }
		public string EntityType { get; set; }
		public string EntityLocation { get; set; }
		public string HubId { get; set; }
		public string Id { get; set; }
		public string ManageLocation { get; set; }
		public bool ReadOnly { get; set; }
		public Dictionary<string, string> State { get; set; }
		public string Text { get; set; }
		public string Type { get; set; }
	}
}
