/*
 * Response bodies for the v3 routes, all deriving from Response and marked [Serializable]. Most
 * wrap a single payload: either an item collection for activity, asset and data-browse lists, or
 * one object such as a dashboard, group, data item or definition. The empty subclasses add no
 * members, so their bodies carry only what Response defines, yet each route still gets its own
 * response type. Error is the one type here that does not derive from Response; it implements
 * IError instead.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class ActivityResponse : Response
	{
		public System.Collections.Generic.IEnumerable<Velrania.Shared.Models.Dto.v3.Activity> Items { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class AssetBrowseResponse : Response
	{
		public System.Collections.Generic.IEnumerable<Velrania.Shared.Models.Dto.v3.AssetBrowseItem> Items { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class AssetItemResponse : Response
	{
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class AssetResponse : Response
	{
		public System.Collections.Generic.IEnumerable<Velrania.Shared.Models.Dto.v3.AssetItem> Items { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class AuthTokenResponse : Response
	{
		public string Token { get; set; }
		public string ManifestLocation { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[System.Serializable]
	public class DataItemResponse : Response
	{
		public DataItem DataItem { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DashboardGroupResponse : Response
	{
		public Group Group { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DashboardResponse : Response
	{
		public Velrania.Shared.Models.Dto.v3.Dashboard Dashboard { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataBrowseResponse : Response
	{
		public System.Collections.Generic.IEnumerable<Velrania.Shared.Models.Dto.v3.DataBrowseItem> Items { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataItemsResponse : Response
	{
		public System.Collections.Generic.IEnumerable<DataItem> Result { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataSourcesResponse : Response
	{
		public System.Collections.Generic.IEnumerable<DataSourceItem> DataSources { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DefinitionResponse : Response
	{
		public string Definition { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	/// <summary>
	/// Code, Message and Data are plain settable values. Data is a string, so any structured detail
	/// has to arrive already serialized as text.
	/// </summary>
	[Serializable]
	public class Error : IError
	{
		public int Code { get; set; }
		public string Message { get; set; }
		public string Data { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class ErrorResponse : Response
	{
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	/// <summary>
	/// Carries a list (Items), a single Kpi and the related dashboards, so one type can answer
	/// either a listing or a single-KPI lookup.
	/// </summary>
	[Serializable]
	public class KpiResponse : Response
	{
		public System.Collections.Generic.IEnumerable<Kpi> Items { get; set; }
		public System.Collections.Generic.IEnumerable<KpiRelatedDashboard> RelatedDashboards { get; set; }
		public Kpi Kpi { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	/// <summary>
	/// Packs the location strings for the other routes into one payload, together with the server
	/// mode, theme, JS runtime version and location, and the hub list.
	/// </summary>
	[System.Serializable]
	public class ManifestResponse : Response
	{
		public String ServerMode { get; set; }
		public String AvatarLocation { get; set; }
		public String ActivityLocation { get; set; }
		public String AssetBrowseLocation { get; set; }
		public String DataItemsLocation { get; set; }
		public String DataBrowseLocation { get; set; }
		public String DataHashLocation { get; set; }
		public String DashboardGroupLocation { get; set; }
		public String DashboardPublishLocation { get; set; }
		public Theme Theme { get; set; }
		public String JsRuntimeVersion { get; set; }
		public String JsRuntimeLocation { get; set; }
		public IEnumerable<Hub> Hubs { get; set; }
	}
	/// <summary>
	/// Theme record nested in the manifest: a name, its location and when it was last modified.
	/// </summary>
	[Serializable]
	public class Theme
	{
		public String Name { get; set; }
		public String Location { get; set; }
		public DateTime Modified { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	/// <summary>
	/// Returns the server version, an auth location and an Adfs value to a client probing the
	/// service.
	/// </summary>
	[Serializable]
	public class PingResponse : Response
	{
		public string Version { get; set; }
		public string AuthLocation { get; set; }
		public Adfs Adfs { get; set; }
	}
}
namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class ThumbnailResponse : Response
	{
	}
} 
