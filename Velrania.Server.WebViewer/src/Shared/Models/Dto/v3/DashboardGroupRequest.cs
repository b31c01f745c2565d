/*
 * Names a dashboard group, rejecting ../ segments, within a hub given as hub/N or N.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class DashboardGroupRequest : Request
	{
		[PathTraversal]
		public string Name { get; set; }

		[RegularExpression("^(hub/)?\\d+$")]
		public string HubId { get; set; }
	}
}
