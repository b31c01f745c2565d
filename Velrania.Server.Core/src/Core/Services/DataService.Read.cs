/*
 * The data read path: LookupDataItems finds the items of the given guids in the DataItemsLookup
 * index (a personalized item only for its own user) and keeps those the user may reach, through
 * the dashboard named or through the item's connection, KPI or dashboard. GetData fills their Data
 * from the stored attachments, or runs the view live for realtime items and items given
 * parameters; the since form keeps items changed after a time, and GetDataModifiedTimestamp gives
 * the latest change.
 */
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Client.UniqueConstraints;
using Velrania.Server.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Velrania.Server.Core.Services
{
	public partial class DataService
	{
		/// <summary>
		/// Returns a plain empty array when the map is null or empty. Otherwise it returns whatever
		/// non-array object LookupDataItems gives back, or a Result array built in lookup order.
		/// The lookup passes includerealtime as true, so realtime items are kept here for the live
		/// path.
		/// </summary>
		public object GetData(string execid, string dashboardguid = null, IDictionary<string, DataParameter[]> dataitemmap = null, bool withauth = true)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				if (dataitemmap == null || dataitemmap.Count == 0)
				{
					return new DataItems.Result[0];
				}

				var lookup = this.LookupDataItems(execid, dataitemmap.Keys.ToArray(), dashboardguid, withauth, true);
				// Any lookup result that is not a Result array is the error object from
				// ExceptionAsError, and it goes back to the caller unchanged.
				var items = lookup as DataItems.Result[];
				if (items == null)
				{
					return lookup;
				}

				var results = new List<DataItems.Result>();
				foreach (var item in items)
				{
					DataParameter[] parameters;
					// Parameters stays null when the map has no entry for this guid.
					dataitemmap.TryGetValue(item.Guid, out parameters);

					// For example, a non-realtime item mapped to an empty array is read from
					// storage, while the same item given one parameter is run live.
					if (item.IsRealtime || (parameters != null && parameters.Length > 0))
					{
						results.Add(this.GetLiveData(execid, item, parameters));
					}
					else
					{
						// On this path the looked-up object itself is returned; the live path
						// returns a new ParameterizedResult instead.
						this.MaterializeData(item, dashboardguid);
						results.Add(item);
					}
				}

				this._logger.Elapsed("GetData", sw);
				return results.ToArray();
			}
			catch (Exception ex)
			{
				return this._logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Realtime items are excluded here because includerealtime is false. An item modified
		/// exactly at since is dropped, since the test is strictly later. Only the kept items are
		/// materialized.
		/// </summary>
		public object GetData(string execid, string[] guids, DateTime since, string dashboardguid = null)
		{
			var lookup = this.LookupDataItems(execid, guids, dashboardguid, true, false);
			var items = lookup as DataItems.Result[];
			if (items == null)
			{
				return lookup;
			}

			var changed = items.Where(x => x.Modified > since).ToArray();
			foreach (var item in changed)
			{
				this.MaterializeData(item, dashboardguid);
			}

			return changed;
		}

		public object GetDataModifiedTimestamp(string execid, string[] guids, string dashboardguid)
		{
			var lookup = this.LookupDataItems(execid, guids, dashboardguid, true, false);
			var items = lookup as DataItems.Result[];
			if (items == null)
			{
				return lookup;
			}

			// An empty set yields DateTime.MinValue, because Max would throw on an empty sequence.
			return items.Length == 0 ? DateTime.MinValue : items.Max(x => x.Modified);
		}

		public object LookupDataItems(string execid, string[] guids, string dashboardguid, bool withauth, bool includerealtime)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				// Duplicate guids are queried once. A null array makes Distinct throw, and the
				// catch below turns that into the returned error object.
				var wanted = guids.Distinct().ToArray();
				DataItems.Result[] items;
				var dashboardallowed = false;

				using (var s = this._store.OpenSession())
				{
					items = wanted.Length == 0
						? new DataItems.Result[0]
						: s.Query<DataItems.Result, DataItemsLookup>()
							.Where(x => x.Guid.In(wanted))
							.TakeAll(s)
							.ToArray();

					// A dashboard guid that finds no dashboard leaves dashboardallowed false, so
					// items fall back to the per-container check.
					if (withauth && dashboardguid != null)
					{
						var dashboard = s.LoadByUniqueConstraint<Dashboard>(x => x.Guid, dashboardguid);
						dashboardallowed = dashboard != null && this._auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboard.Id);
					}
				}

				// This caches each container's answer, so each distinct container is checked, and
				// a KPI loaded, at most once per call.
				var allowed = new Dictionary<string, bool>();
				Func<string, bool> canaccess = containerid =>
				{
					bool ok;
					if (!allowed.TryGetValue(containerid, out ok))
					{
						allowed[containerid] = ok = this.CanAccessContainer(execid, containerid);
					}
					return ok;
				};

				// A personalized item, one with a UserId, is kept only for its owner, even when
				// withauth is false. Once the dashboard is allowed, every remaining item passes.
				// An item with a null ContainerId passes only through the dashboard or when
				// withauth is false. The short-circuit means canaccess runs only when neither of
				// those holds.
				var result = items
					.Where(x => x.UserId == null || x.UserId == execid)
					.Where(x => includerealtime || !x.IsRealtime)
					.Where(x => !withauth || dashboardallowed || (x.ContainerId != null && canaccess(x.ContainerId)))
					.ToArray();

				this._logger.Elapsed("LookupDataItems", sw);
				return result;
			}
			catch (Exception ex)
			{
				return this._logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// The id prefix chooses the check. A "dashboard/" id is checked directly. A "kpi/" id is
		/// loaded and its GroupId checked as a data connection, and a missing KPI denies access.
		/// Any other id is treated as a data connection id.
		/// </summary>
		private bool CanAccessContainer(string execid, string containerid)
		{
			if (containerid.StartsWith("dashboard/"))
			{
				return this._auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, containerid);
			}

			if (containerid.StartsWith("kpi/"))
			{
				using (var s = this._store.OpenSession())
				{
					var kpi = s.Load<Kpi>(containerid);
					return kpi != null && this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, kpi.GroupId);
				}
			}

			return this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, containerid);
		}

		/// <summary>
		/// Runs the item's view now, with the given parameter values in place of the stored ones,
		/// and takes the data of the item with the same guid; a failed run leaves Data empty.
		/// </summary>
		private DataItems.Result GetLiveData(string execid, DataItems.Result item, DataParameter[] parameters)
		{
			DataView view;
			using (var s = this._store.OpenSession())
			{
				view = s.Load<DataView>(item.ViewId);
			}

			var result = new ParameterizedResult
			{
				Guid = item.Guid, UserId = item.UserId, Modified = DateTime.UtcNow, Name = item.Name,
				DataType = item.DataType, DocumentName = item.DocumentName, IsRealtime = item.IsRealtime,
				ContainerId = item.ContainerId, ViewId = item.ViewId, HubId = item.HubId,
				Parameters = parameters
			};

			if (view == null)
			{
				return result;
			}

			// Values are matched by name and written onto the loaded view's parameters. A view
			// parameter with no given value keeps its stored one, and a given name the view lacks
			// is ignored.
			if (parameters != null && view.Parameters != null)
			{
				foreach (var p in view.Parameters)
				{
					var given = parameters.FirstOrDefault(x => x.Name == p.Name);
					if (given != null)
					{
						p.Value = given.Value;
					}
				}
			}

			// Anything other than a DataConnection from LoadConnection ends the run with Data left
			// empty.
			var connection = this.LoadConnection(execid, view.DataConnectionId, dto: false) as DataConnection;
			if (connection == null)
			{
				return result;
			}

			var settings = this._instance.Load().Settings;
			var maxrecords = SettingsUtil.GetDataViewMaxRecords(settings);
			var timeout = SettingsUtil.GetDataViewRealtimeTimeout(settings, connection);

			object output;
			// If either the view or the connection is personalized, the caller's id and username
			// are passed to the view.
			if (view.IsPersonalized || connection.IsPersonalized)
			{
				var user = (this._users.Load(execid, execid) as UserDto).Username;
				output = view.GetData(connection, CancellationToken.None, maxrecords, timeout, execid, user);
			}
			else
			{
				output = view.GetData(connection, CancellationToken.None, maxrecords, timeout);
			}

			// Output that is not a DataItem array matches nothing. Only the entry with this item's
			// guid is used, and its data is hashed with MD5.
			var data = (output as DataItem[] ?? new DataItem[0]).FirstOrDefault(x => x.Guid == item.Guid);
			if (data != null)
			{
				result.Data = data.Data;
				result.IsComplete = data.IsComplete;
				result.Hash = CryptoUtil.GetMd5(data.Data);
			}

			return result;
		}
	}
}
