/*
 * Carries dashboard fields from a request: Guid, hub, group, name, styling, definition, data
 * sources, data and flags. The Guid must parse as a GUID, and Name, Hub and Group reject ../
 * segments.
 */
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	public class DashboardRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }

		[PathTraversal]
		public string Hub { get; set; }

		[PathTraversal]
		public string Group { get; set; }

		public string Style { get; set; }

		/// <summary>
		/// Accent is a string, so BoolFormat limits it to true or false in any letter case.
		/// </summary>
		[BoolFormat]
		public string Accent { get; set; }

		public string Language { get; set; }

		/// <summary>
		/// #fff and #1a2B3c pass, being one or two runs of three hex digits, while #abcd fails.
		/// </summary>
		[RegularExpression("^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string TileColor { get; set; }

		[RegularExpression("^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string TitleColor { get; set; }

		[RegularExpression("^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string BackgroundColor { get; set; }

		[RegularExpression("^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string HighlightColor { get; set; }

		[PathTraversal]
		public string Name { get; set; }

		public string Definition { get; set; }
		public string DefinitionVersion { get; set; }

		public IEnumerable<DataSourceItem> DataSources { get; set; }

		public IEnumerable<DataItem> Data { get; set; }

		[BoolFormat]
		public bool CanCacheData { get; set; }

		[BoolFormat]
		public bool GenerateThumbnail { get; set; }

		public string CustomStyleName { get; set; }
	}
}
