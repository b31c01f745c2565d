/*
 * Defines the v2 request messages that ServiceStack binds from incoming calls, one class per
 * operation. All of them inherit a NoCache flag from the abstract Request base. Identifier fields
 * carry attributes that constrain their text. Anchored RegularExpression patterns fix prefixed id
 * forms such as "kpi/12" or "dataconnection/4". GuidFormat and BoolFormat mark guid and boolean
 * text, and PathTraversal marks values such as names, keys and sizes.
 */
using ServiceStack.ServiceHost;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velrania.Shared.Models.Dto.v2
{
	public abstract class Request : IRequest
	{
		[BoolFormat]
		public bool NoCache { get; set; }
	}

	//********************************
	//			Activity
	//********************************
	public class ActivityRequest : Request
	{
		/// <summary>
		/// After and Before are both nullable, so either end of the activity range may be left
		/// open.
		/// </summary>
		public DateTime? After { get; set; }
		public DateTime? Before { get; set; }

		public int Max { get; set; }

        [KpiOrHubOrGuid]
		public string Entity { get; set; }

		/// <summary>
		/// The anchored pattern needs the full prefixed form, e.g. "activity/15"; a bare "15" or
		/// "activity/15x" does not match.
		/// </summary>
		[RegularExpression(@"^activity/\d+$")]
		public string Id { get; set; }

        public string Comment { get; set; }
	}

	//********************************
	//			Assets
	//********************************
	public class AssetBrowseRequest : Request
	{
		/// <summary>
		/// The hub prefix is optional, so "hub/3" and "3" both match, while "hub/" alone or
		/// "hubs/3" do not.
		/// </summary>
		[RegularExpression(@"^(hub/)?\d+$")]
		public string Hub { get; set; }

        [RegularExpression(@"^assetcontainer/\d+$")]
		public string Parent { get; set; }

        [PathTraversal]
		public string AssetType { get; set; }
	}

	public class AssetItemRequest : Request
	{
        [RegularExpression(@"^asset/\d+$")]
		public string Id { get; set; }

        [PathTraversal]
		public string Key { get; set; }
	}

	public class AssetRequest : Request
	{
        [RegularExpression(@"^asset/\d+$")]
		public string Id { get; set; }

        [RegularExpression(@"^(hub/)?\d+$")]
        public string Hub { get; set; }
	}

	//********************************
	//			Auth Tokens
	//********************************
	public class AuthTokenRequest : Request
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	//********************************
	//			Avatars
	//********************************
	public class AvatarRequest : Request
	{
        /// <summary>
        /// Only bare digits such as "42" match; unlike the other ids, no prefix is allowed.
        /// </summary>
        [RegularExpression(@"^\d+$")]
		public string UserId { get; set; }

        [PathTraversal]
		public string Size { get; set; }
	}

	//********************************
	//			Dashboards
	//********************************
	public class DashboardAssetsRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }
	}

	public class DashboardGroupRequest : Request
	{
        [PathTraversal]
		public string Name { get; set; }

        /// <summary>
        /// HubId takes the same optional "hub/" prefix form as the Hub fields elsewhere.
        /// </summary>
        [RegularExpression(@"^(hub/)?\d+$")]
		public string HubId { get; set; }
	}

	public class DashboardRequest : Request
	{
        [GuidFormat]
		public string Guid { get; set; }

		[RegularExpression(@"^(hub/)?\d+$")]
		public string Hub { get; set; }

        [RegularExpression(@"^dashboardgroup/\d+$")]
		public string Group { get; set; }

		public string Style { get; set; }

		[BoolFormat]
		public string Accent { get; set; }

		public string Language { get; set; }

		/// <summary>
		/// Matches a hash followed by exactly three or six hex digits, e.g. "#fff" or "#1a2b3c";
		/// four or five digits fail because the three-digit group repeats only once or twice.
		/// </summary>
		[RegularExpression(@"^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string TileColor { get; set; }

		[RegularExpression(@"^#(?:[0-9a-fA-F]{3}){1,2}$")]
		public string TitleColor { get; set; }

        [PathTraversal]
		public string Name { get; set; }

		/// <summary>
		/// Definition, DataSources and Data carry no format attribute, so nothing in this class
		/// constrains their content.
		/// </summary>
		public string Definition { get; set; }

		public IEnumerable<DataSourceItem> DataSources { get; set; }
		public IEnumerable<DataItem> Data { get; set; }

		[BoolFormat]
		public bool GenerateThumbnail { get; set; }
	}

	//********************************
	//			Data
	//********************************
	public class DataBrowseRequest : Request
	{
		[RegularExpression(@"^(hub/)?\d+$")]
		public string Hub { get; set; }

        [RegularExpression(@"^dataconnection/\d+$")]
		public string Parent { get; set; }
	}

	public class DataItemRequest : Request
	{
		public IEnumerable<DataItem> Items { get; set; }

        [GuidFormat]
		public string DashboardGuid { get; set; }
	}

	public class DataSourcesRequest : Request
	{
        [GuidFormat]
		public string Guid { get; set; }
	}

	public class DefinitionRequest : Request
	{
        [GuidFormat]
		public string Guid { get; set; }
	}

	//********************************
	//			Kpi
	//********************************
	public class KpiRequest : Request
	{
		/// <summary>
		/// Gets/sets the Kpi Id.
		/// </summary>
        [RegularExpression(@"^kpi/\d+$")]
		public string Id { get; set; }

		/// <summary>
		/// Gets/sets the Kpi Hub Id.
		/// </summary>
		[RegularExpression(@"^(hub/)?\d+$")]
		public string HubId { get; set; }

		/// <summary>
		/// Gets/sets the Kpi DataConnection group Id.
		/// </summary>
		[RegularExpression(@"^dataconnection/\d+$")]
		public string GroupId { get; set; }

		/// <summary>
		/// Gets/sets the Kpi format.
		/// </summary>
        [PathTraversal]
		public string KpiFormat { get; set; }
	}
}
