/*
 * Manifest request carrying device and KPI format strings, both tagged PathTraversal.
 */
namespace Velrania.Shared.Models.Dto.v2
{
    public class ManifestRequest : Request
    {
        [PathTraversal]
        public string Device { get; set; }

        [PathTraversal]
        public string KpiFormat { get; set; }
    }
}
