/*
 * Response carrying one dashboard group, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class DashboardGroupResponse : Response
    {
        public Group Group { get; set; }
    }
}
