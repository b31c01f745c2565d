/*
 * Serializable user group shape with an id, name and hub id.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class UserGroupDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string HubId { get; set; }
    }
}
