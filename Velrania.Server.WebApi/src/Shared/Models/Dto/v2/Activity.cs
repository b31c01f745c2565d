/*
 * One v2 activity entry (a comment on a dashboard, KPI or hub), with links to its author's avatar, its entity and its edit call.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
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
