/*
 * Abstract base for the v3 request types, adding a NoCache flag.
 */
using Velrania.Shared.Models;

namespace Velrania.Shared.Models.Dto.v3
{
	public abstract class Request : IRequest
	{
		protected Request()
		{
		}

		[BoolFormat]
		public bool NoCache { get; set; }
	}
}
