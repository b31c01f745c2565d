/*
 * Carries a digits-only UserId and a Size that rejects parent-directory segments.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AvatarRequest : Request
	{
		[RegularExpression("^\\d+$")]
		public string UserId { get; set; }

		[PathTraversal]
		public string Size { get; set; }
	}
}
