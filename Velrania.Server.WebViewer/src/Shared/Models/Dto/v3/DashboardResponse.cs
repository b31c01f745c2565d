/*
 * Response carrying one dashboard, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class DashboardResponse : Response
    {
        public Dashboard Dashboard { get; set; }
    }
}
