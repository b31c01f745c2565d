/*
 * Request types for the v3 dashboard and data-browse routes. ServiceStack binds them from the
 * request, and each property carries the validation attributes its value is checked against.
 */
using System;
using System.ComponentModel.DataAnnotations;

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
		[BoolFormat]
		public string Accent { get; set; }
		public string Language { get; set; }
		/// <summary>
		/// Accepts a # followed by exactly three or six hex digits. "#0af" and "#00AAFF" pass, but
		/// "#0aff" fails because four digits make neither one nor two groups of three.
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
		public System.Collections.Generic.IEnumerable<DataSourceItem> DataSources { get; set; }
		public System.Collections.Generic.IEnumerable<DataItem> Data { get; set; }
		[BoolFormat]
		public bool CanCacheData { get; set; }
		[BoolFormat]
		public bool GenerateThumbnail { get; set; }
		public string CustomStyleName { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	public class DataBrowseRequest : Request
	{
		/// <summary>
		/// An optional "hub/" prefix followed by digits, so both "hub/12" and "12" pass.
		/// </summary>
		[RegularExpression("^(hub/)?\\d+$")]
		public string Hub { get; set; }
		/// <summary>
		/// Takes one of three forms: "datacontainer/7", "dataconnection/3", or "dataview/5:"
		/// followed by at least one more character.
		/// </summary>
		[RegularExpression("^(datacontainer/\\d+|dataconnection/\\d+|dataview/\\d+:.+)$")]
		public string Parent { get; set; }
	}
} 
