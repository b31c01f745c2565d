/*
 * Holds three unvalidated strings: Template, STS and Server.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class Adfs
	{
		public string Template { get; set; }

		public string STS { get; set; }

		public string Server { get; set; }
	}
}
