/*
 * Formats of the KPIs in v2 KPI and manifest responses, as named by the kpiformat value. The
 * dictionary format carries each KPI's raw properties and items.
 */
namespace Velrania.Shared.Models.Dto.v2
{
    public enum KpiResponseFormat
    {
        dictionary
    }
}
