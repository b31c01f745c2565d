/*
 * Plain data holders for the branding pages: a brand entry tied to its hub, and the state of an
 * upload attempt.
 */
using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models
{
	public class BrandingModel
	{
		public string Id { get; set; }
		public HubDto Hub { get; set; }
		public string Name { get; set; }
	}

	public class BrandingUploadModel
	{
		public string HubId { get; set; }
		public string HubName { get; set; }
		public string UploadStatus { get; set; }
		public bool AttemptedUpload { get; set; }
	}
}
