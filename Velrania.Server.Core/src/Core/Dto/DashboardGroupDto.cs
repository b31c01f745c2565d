/*
 * Serializable data carrier for a dashboard group, holding its id, name, hub id and an Index
 * number.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DashboardGroupDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string HubId { get; set; }

        public int Index { get; set; }
    }
}
