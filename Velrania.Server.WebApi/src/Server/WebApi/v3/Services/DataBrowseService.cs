/*
 * Lists the children of a hub, or of a node under it, as items of a data tree. Hub is required and
 * gets the "hub/" prefix when it lacks it; Parent is passed to the data service unchanged. Each
 * child is a colon-separated string, and the prefix of its first token decides its kind.
 * Containers, connections and Excel or file-system views become containers with a browse link.
 * Other five-part views become data items, and tables become worksheet items. Children that match
 * no rule are left out.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using static Velrania.Server.Indexes.DataHierarchy;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;
using Velrania.Server.WebApi.Extensions;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DataBrowseService : CacheAwareService
	{
		private readonly IDataService _data;

		public DataBrowseService(IDataService data)
		{
			_data = data;
		}

		public object Get(DataBrowseRequest request)
		{
			if (RequiredArgsMissing(() => request.Hub))
			{
				return Error;
			}

			var hub = request.Hub.EnsureStartsWith("hub/");
			var browse = _data.Browse(UserId, hub, request.Parent, false) as Result;
			var route = Request.GetRouteRoot();
			var children = new List<DataBrowseItem>();

			foreach (var child in browse != null ? browse.Children : new string[0])
			{
				// Token positions differ by kind. Containers use [1] as name. Connections use [1]
				// as name and [2] as type. Views use [2] as name, [3] as type and [4] as item id.
				// E.g. "dataconnection/7:Sales:Sql" gives a container named Sales of type Sql
				// whose link browses parent "dataconnection/7".
				var childtokens = child.Split(':');

				// The branches are tried in order, so a view whose type has Excel or FileSystem is
				// always a worksheet container even with five tokens. Its parent link joins the
				// view id and sheet name, e.g. "dataview/3:Sheet1".
				if (childtokens[0].StartsWith("datacontainer/"))
				{
					// Data Container
					children.Add(new DataBrowseItem
					{
						Object = "container",
						Type = "none",
						Name = childtokens[1],
						Location = string.Format("{0}/data/browse?hub={1}&parent={2}", route, HttpUtility.UrlEncode(hub), HttpUtility.UrlEncode(childtokens[0]))
					});
				}
				else if (childtokens[0].StartsWith("dataconnection/"))
				{
					// Data Connection
					children.Add(new DataBrowseItem
					{
						Object = "container",
						Type = childtokens[2],
						Name = childtokens[1],
						Location = string.Format("{0}/data/browse?hub={1}&parent={2}", route, HttpUtility.UrlEncode(hub), HttpUtility.UrlEncode(childtokens[0]))
					});
				}
				else if (childtokens[0].StartsWith("dataview/") && (childtokens[3].Contains("Excel") || childtokens[3].Contains("FileSystem")))
				{
					// Worksheet
					children.Add(new DataBrowseItem
					{
						Object = "container",
						Type = childtokens[3],
						Name = childtokens[2],
						Location = string.Format("{0}/data/browse?hub={1}&parent={2}", route, HttpUtility.UrlEncode(hub), HttpUtility.UrlEncode(childtokens[0] + ":" + childtokens[2]))
					});
				}
				else if (childtokens[0].StartsWith("dataview/") && childtokens.GetUpperBound(0) == 4)
				{
					// Data Item
					children.Add(new DataBrowseItem
					{
						Object = "item",
						Type = childtokens[3],
						Name = childtokens[2],
						Id = childtokens[4]
					});
				}
				else if (childtokens[0].StartsWith("table/"))
				{
					// Underlying table of the worksheet we may or may not have dived into
					children.Add(new DataBrowseItem
					{
						Object = "item",
						Type = "worksheet",
						Name = childtokens[2],
						Id = childtokens[0].Replace("table/", "")
					});
				}
			}

			return RequestContext.ToOptimizedResult(new DataBrowseResponse { Items = children });
		}
	}
}
