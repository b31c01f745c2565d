/*
 * Response wrapping a single dashboard group, or just an error.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DashboardGroupResponse : Response
    {
        public Group Group { get; set; }
    }
}
