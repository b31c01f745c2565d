/*
 * Manifest query keyed by a device string and a KPI format string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class ManifestRequest : Request
	{
		[PathTraversal]
		public string Device { get; set; }
		[PathTraversal]
		public string KpiFormat { get; set; }
	}
} 
