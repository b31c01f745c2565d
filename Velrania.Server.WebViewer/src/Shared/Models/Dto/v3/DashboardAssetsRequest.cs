/*
 * Carries one Guid, which must parse as a GUID when it is given.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class DashboardAssetsRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }
	}
}
