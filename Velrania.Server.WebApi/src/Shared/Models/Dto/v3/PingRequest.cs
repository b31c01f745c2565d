/*
 * Ping query with an Info flag and an optional user string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class PingRequest : Request
	{
		[BoolFormat]
		public bool Info { get; set; }
		[PathTraversal]
		public string User { get; set; }
	}
} 
