/*
 * Picks an asset by asset/N and a Key free of parent-directory segments.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AssetItemRequest : Request
	{
		[RegularExpression("^asset/\\d+$")]
		public string Id { get; set; }

		[PathTraversal]
		public string Key { get; set; }
	}
}
