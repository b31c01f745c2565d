/*
 * Request for data sources, keyed by a single GUID-formatted identifier.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    public class DataSourcesRequest : Request
    {
        [GuidFormat]
        public string Guid { get; set; }
    }
}
