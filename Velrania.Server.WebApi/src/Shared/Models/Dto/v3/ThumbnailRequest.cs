/*
 * Asks for a dashboard thumbnail by Guid and size, with a Viewer flag.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	public class ThumbnailRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }
		[PathTraversal]
		public string Size { get; set; }
		[BoolFormat]
		public bool Viewer { get; set; }
	}
} 
