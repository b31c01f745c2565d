/*
 * Records one activity entry about an entity, with its author, originating hub and UTC creation
 * time. It derives its authorization path from the path of the entity it concerns.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core
{
    public class Activity : ISecurableEntity
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public IDictionary<string, string> State { get;set; }

        public string Type { get; set; } // custom, dashboard, device, kpi, etc
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string EntityName { get; set; }
        public string EntityAuthorizationPath { get; set; }
        public string AuthorId { get; set; }
        public string AuthorName { get; set; }

        public string HubId { get; set; } // hub that triggered the activity

        public DateTime Created { get; set; }


        public Activity()
        {
            Created = DateTime.UtcNow;
            Id = "activity/";
        }


        /// <summary>
        /// The tag is Created in the round-trip "o" format. The path appends Id to
        /// EntityAuthorizationPath, so '/hubs/1' with Id 'activity/5' gives '/hubs/1/activity/5'.
        /// Id is read as it stands at the call, which after the constructor alone is 'activity/'.
        /// </summary>
        public void UpdateAuthorizationPath()
        {
            AuthorizationTag = Created.ToString("o"); // ISO 8601
            AuthorizationPath = EntityAuthorizationPath + "/" + Id;
        }


        public string AuthorizationPath { get; set; }
        public string AuthorizationTag { get; set; }
    }
}
