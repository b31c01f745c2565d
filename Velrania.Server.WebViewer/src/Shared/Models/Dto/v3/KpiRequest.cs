/*
 * Request for a KPI whose Id, HubId and GroupId are each checked against a pattern in
 * ValidationPatterns, such as "kpi/12", "hub/3" or "3", and "dataconnection/9".
 */
namespace Velrania.Shared.Models.Dto.v3
{

    using Velrania.Shared.Models;

    public class KpiRequest : Request
    {
        /// <summary>
        /// RegularExpressionAttribute treats null or empty values as valid, so each identifier here
        /// passes when omitted.
        /// </summary>
        [RegularExpression(ValidationPatterns.KPI_ID_PATTERN)]
        public string Id { get; set; }

        [RegularExpression(ValidationPatterns.HUB_ID_PATTERN)]
        public string HubId { get; set; }

        [RegularExpression(ValidationPatterns.DATACONNECTION_ID_PATTERN)]
        public string GroupId { get; set; }

        [PathTraversal]
        public string KpiFormat { get; set; }
    }
}
