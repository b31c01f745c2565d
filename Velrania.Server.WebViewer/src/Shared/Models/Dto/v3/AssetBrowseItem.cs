/*
 * One entry in an asset browse listing, with every field kept as a string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AssetBrowseItem
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public string Object { get; set; }
		public string Location { get; set; }
	}
}
