/*
 * Serializable hub summary. HubDtoMapper fills the counts from the hub's members and leaves Roles
 * unset.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class HubDto
    {
        public string Id { get; set; }
        
        public string Name { get; set; }

        public int MemberCount { get; set; }

        public int MemberLimit { get; set; }

        public int PublisherCount { get; set; }

        public int PublisherLimit { get; set; }

        public int DashboardCount { get; set; }

        public string[] Roles { get; set; }

        public string AuthorizationPath { get; set; }
    }
}
