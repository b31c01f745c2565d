/*
 * Browse filters: Hub as hub/5 or 5, Parent as assetcontainer/9, and an AssetType without ../
 * segments.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AssetBrowseRequest : Request
	{
		[RegularExpression("^(hub/)?\\d+$")]
		public string Hub { get; set; }

		[RegularExpression("^assetcontainer/\\d+$")]
		public string Parent { get; set; }

		[PathTraversal]
		public string AssetType { get; set; }
	}
}
