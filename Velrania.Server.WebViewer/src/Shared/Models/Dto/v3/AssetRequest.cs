/*
 * Names an asset as asset/N, with an optional hub given as hub/N or plain N.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AssetRequest : Request
	{
		[RegularExpression("^asset/\\d+$")]
		public string Id { get; set; }

		[RegularExpression("^(hub/)?\\d+$")]
		public string Hub { get; set; }
	}
}
