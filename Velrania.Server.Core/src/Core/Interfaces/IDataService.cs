/*
 * Covers the data operations of the server: browsing a hub's tree, creating, loading, moving,
 * updating and deleting containers, connections and views, resolving their names, testing
 * connections, checking views in and out, running views and fetching their data. Nearly every
 * member takes an execid string first. Most members return a plain object or string rather than a
 * typed result, so callers must know the concrete shape. The UpdateView and UpdateViews overloads
 * accept a CancellationToken so that long refreshes can be stopped.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Dto;
using System.Threading;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Interfaces {
	public interface IDataService {

		object Browse(string execid, string hubid, string nodeid, bool onlyshowadminableitems);
		object CheckOutView(string execid, string id);
		object CheckInView(string execid, string id);
		object CreateConnection(string execid, string hubid, string containerid, string datatype, DataConnectionDto connection);
		object CreateContainer(string execid, string hubid, string parentid, DataContainerDto container);
		object CreateView(string execid, string connectionid, DataViewDto view);
		string DeleteConnection(string execid, string id);
		string DeleteContainer(string execid, string id);
		string DeleteView(string execid, string id);
		/// <summary>
		/// GetData picks items in one of three ways: by an array of guids, by guids changed since a
		/// DateTime, or by a map from string keys to DataParameter arrays. In every overload
		/// dashboardguid defaults to null.
		/// </summary>
		object GetData(string execid, string[] guids, string dashboardguid = null);
		object GetData(string execid, string[] guids, DateTime since, string dashboardguid = null);
		object GetData(string execid, string dashboardguid=null,IDictionary<string,DataParameter[]> dataitemmap=null);
		object GetData(string execid, string dashboardguid = null, IDictionary<string, DataParameter[]> dataitemmap = null, bool withauth = true);
		object GetDataModifiedTimestamp(string execid, string[] guids, string dashboardguid);
		object GetViewResults(string execid, string hubid, DataViewDto view);
		object LoadConnection(string execid, string id);
		/// <summary>
		/// A call with only execid and id binds to the two-argument overload above, because C#
		/// prefers the candidate that needs no default argument. The dto flag is reached only by
		/// passing it explicitly.
		/// </summary>
		object LoadConnection(string execid, string id, bool dto = true);
		object LoadContainer(string execid, string id);
		object LoadView(string execid, string id);
		string MoveConnection(string execid, string hubid, string connectionid, string containerid);
		string MoveContainer(string execid, string hubid, string containerid, string newparentid);
		object RequestConnectionTest(string execid, string hubid, DataConnectionDto connection);
		string RequestDataRefresh(string execid, string connectionid, string viewid);
		object RequestViewResults(string execid, string hubid, DataViewDto view);
		string ResolveConnectionName(string execid, string name, string hubid, string containerid);
		string ResolveContainerName(string execid, string name, string hubid, string parentid);
		string ResolveViewName(string execid, string name, string hubid, string connectionid);
		string SetAccess(string execid, string connectionid, string userorusergroupid, bool allowaccess);
		object TestConnection(string execid, string hubid, DataConnectionDto connection);
		string UpdateConnection(string execid, string id, DataConnectionDto update);
		string UpdateContainer(string execid, string id, DataContainerDto update);
		string UpdateView(string execid, string id, DataViewDto update);
		void UpdateView(string execid, string viewid);
		/// <summary>
		/// These overloads take isinterrupred as a Func&lt;bool&gt; beside the token. The next one
		/// also hands back sizeofdata through an out long.
		/// </summary>
		void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token);
		void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token,out long sizeofdata);
		void UpdateViews(string execid, string[] viewids, CancellationToken token);
		object LookupDataItems(string execid, string[] guids);
		object LookupDataItems(string execid, string[] guids, string dashboardguid, bool withauth, bool includerealtime);
		string GetDefaultViewId(DataConnectionDto dto);
	}
}
