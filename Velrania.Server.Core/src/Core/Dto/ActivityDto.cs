/*
 * Serializable transfer object for an activity record. It holds the text, a string-to-string State
 * map, the type and tag, and the entity it refers to with that entity's name and authorization
 * path. It also carries the author, hub, creation time and a ReadOnly flag.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class ActivityDto
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public IDictionary<string, string> State { get; set; }
        public string Type { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string EntityName { get; set; }
        public string EntityAuthorizationPath { get; set; }
        public string AuthorId { get; set; }
        public string AuthorName { get; set; }
        public string HubId { get; set; }
        public DateTime Created { get; set; }
        public bool ReadOnly { get; set; }
        public string Tag { get; set; }
    }
}
