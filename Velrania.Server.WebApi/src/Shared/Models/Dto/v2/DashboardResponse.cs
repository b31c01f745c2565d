/*
 * Response wrapping a single dashboard, alongside the inherited error field.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DashboardResponse : Response
    {
        public Dashboard Dashboard { get; set; }
    }
}
