/*
 * Request for the manifest, with a device name and a KPI format as strings under the PathTraversal
 * attribute.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.ComponentModel.DataAnnotations;

    using Velrania.Shared.Models;

    public class ManifestRequest : Request
    {
        [PathTraversal]
        public string Device { get; set; }

        [PathTraversal]
        public string KpiFormat { get; set; }
    }
}
