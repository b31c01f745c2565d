using AutoMapper;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using NLog;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Client.UniqueConstraints;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using NCrontab;
using RestSharp;
using Raven.Imports.Newtonsoft.Json;
using Raven.Client.Exceptions;
using Hub = Velrania.Server.Core.Hub;

namespace Velrania.Server.Core.Services
{
	public partial class DataService : DataServiceBase, IDataService
	{
		/// <summary>
		/// Dashboard service passed in through the constructor and held for the lifetime of this
		/// instance.
		/// </summary>
		private readonly IDashboardService _dashboards;
		private readonly IHubService _hubs;
		/// <summary>
		/// User service; GetViewResults uses it to look up the caller's username when a view or its
		/// connection is personalized.
		/// </summary>
		private readonly IUserService _users;

		/// <summary>
		/// The store, authorization, instance and mapper services go to DataServiceBase, which
		/// exposes them as _store, _auth, _instance and _mapper. The three remaining services are
		/// kept in fields on this class.
		/// </summary>
		public DataService(IDocumentStore store, IAuthorizationService auth, IInstanceService instance, IUserService users, IHubService hubs, IDashboardService dashboards, IMappingEngine mapper)
			: base(store, auth, instance, mapper)
		{
			_hubs = hubs;
			_dashboards = dashboards;
			_users = users;
		}

		/// <summary>
		/// Fetches the logger from NLog on every access instead of caching it. The base class reads
		/// it through this override.
		/// </summary>
		internal override Logger _logger
		{
			get { return LogManager.GetCurrentClassLogger(); }
		}

		#region Containers

		/// <summary>
		/// Returns "Permission denied." when the caller lacks hub access, null when no container
		/// matches, and otherwise the container id. A caller can't tell the denial text from an id
		/// by its type alone.
		/// </summary>
		public string ResolveContainerName(string execid, string name, string hubid, string parentid)
		{
			Stopwatch sw = Stopwatch.StartNew();
			if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
			{
				return "Permission denied.";
			}

			DataContainer result;
			using (var s = _store.OpenSession())
			{
				// The key is hub, parent and name joined with ':'. A null parentid concatenates as
				// empty, so a root container "Reports" in "hub/1" is looked up as
				// "hub/1::Reports". CreateContainer and UpdateContainer refuse names that contain
				// ':'.
				result = s.LoadByUniqueConstraint<DataContainer>(x => x.UniqueId, hubid + ":" + parentid + ":" + name);
			}
			_logger.Elapsed("ResolveContainerName", sw);
			return (result == null) ? null : result.Id;
		}

		/// <summary>
		/// Returns the new container's DTO on success and a message string on refusal or error.
		/// Order matters: the container is stored first, then linked as a cascading child of its
		/// hub or parent, then its authorization path is set and saved. Security is applied after
		/// the session closes.
		/// </summary>
		public object CreateContainer(string execid, string hubid, string parentid, DataContainerDto container)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Creating container {0}", container.Name);
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
				{
					return "Permission denied.";
				}
				// A null Name throws here; the catch below turns that into an error result.
				if (container.Name.Contains(":"))
				{
					return "Invalid character in Name.";
				}

				// HubId and ParentId come from the arguments, not from the DTO. UpdateConstraints
				// runs after they are set.
				var c = _mapper.Map<DataContainer>(container);
				c.HubId = hubid;
				c.ParentId = parentid;
				c.UpdateConstraints();

				using (var s = _store.OpenSession())
				{
					// If parentid names no document, Load returns null and reading HubId throws.
					// The outer catch handles it.
					if (parentid != null && s.Load<DataContainer>(parentid).HubId != hubid)
					{
						return "Cannot create container in another hub.";
					}
					s.Store(c);
					s.SaveChanges();

					// A root container is linked under the hub document and a nested one under its
					// parent container. This matches the relinking done in MoveContainer.
					if (parentid == null)
					{
						s.Advanced.AddCascadingChildDocuments(s.Load<Hub>(hubid), c.Id);
					}
					else
					{
						s.Advanced.AddCascadingChildDocuments(s.Load<DataContainer>(parentid), c.Id);
					}

					// The session still tracks c, so this second SaveChanges persists the
					// authorization path set after the link was added.
					c.UpdateAuthorizationPath();
					s.SaveChanges();
				}

				_auth.ApplySecurity(c);

				_logger.Info("Created {0}.", c.Id);

				_logger.Elapsed("CreateContainer", sw);
				return _mapper.Map<DataContainerDto>(c);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// The caller needs admin rights on the container itself, not on the hub. Returns null on
		/// success or a message string.
		/// </summary>
		public string UpdateContainer(string execid, string id, DataContainerDto update)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Updating {0}.", id);
				if (!_auth.IsAllowed(execid, DataContainer.Operation.AdminContainer, id))
				{
					return "Permission denied.";
				}
				if (update.Name.Contains(":"))
				{
					return "Invalid character in Name.";
				}

				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataContainer>(id);
					// AutoMapper copies the DTO onto the entity the session loaded, so SaveChanges
					// writes the changed fields.
					c = _mapper.Map(update, c);
					c.UpdateConstraints();
					c.UpdateAuthorizationPath();
					s.SaveChanges();
				}

				_logger.Info("Updated {0}.", id);

				_logger.Elapsed("UpdateContainer", sw);
				return null;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// The permission check runs inside the open session, before the document is loaded. The
		/// result is the container's DTO or a message string.
		/// </summary>
		public object LoadContainer(string execid, string id)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				DataContainerDto output;
				using (var s = _store.OpenSession())
				{
					if (!_auth.IsAllowed(execid, DataContainer.Operation.AccessContainer, id))
					{
						return "Permission denied.";
					}
					output = _mapper.Map<DataContainerDto>(s.Load<DataContainer>(id));
				}

				_logger.Elapsed("LoadContainer", sw);
				return output;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Needs admin rights on the container. Returns null on success, or the error text produced
		/// by ExceptionAsError.
		/// </summary>
		public string DeleteContainer(string execid, string id)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting {0}.", id);
				if (!_auth.IsAllowed(execid, DataContainer.Operation.AdminContainer, id))
				{
					return "Permission denied.";
				}

				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataContainer>(id);

					s.Delete(c);
					s.SaveChanges();
				}

				_logger.Info("Deleted {0}.", id);

				_logger.Elapsed("DeleteContainer", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		/// <summary>
		/// Permission is checked against the hub, not the container. A null newparentid moves the
		/// container to the hub root, and that case skips the ancestor walk.
		/// </summary>
		public string MoveContainer(string execid, string hubid, string containerid, string newparentid)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
				{
					return "Permission denied.";
				}

				// A null containerid is treated as the root and is refused.
				if (containerid == null)
				{
					return "Cannot move root container.";
				}

				// Moving a container under itself is reported as "Nothing to do." rather than as a
				// cycle.
				if (containerid == newparentid)
				{
					return "Nothing to do.";
				}

				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataContainer>(containerid);

					if (newparentid != null)
					{
						var p = s.Load<DataContainer>(newparentid);
						if (p.HubId != hubid)
						{
							return "Cannot move container to new hub.";
						}
						var a = p;
						// Walks up from the new parent and stops when an ancestor's ParentId
						// matches the moved container. For example, with A > B > C, moving A under
						// C checks C.ParentId = B, loads B, then finds B.ParentId = A and refuses.
						// The case where the new parent is the container itself was caught
						// earlier.
						while (a.ParentId != null)
						{
							if (a.ParentId == containerid)
							{
								return "Cannot move container into its own descendant.";
							}
							a = s.Load<DataContainer>(a.ParentId);
						}
					}

					// The container's own hub is checked after the new parent's hub. Both must
					// equal hubid.
					if (c.HubId != hubid)
					{
						return "Cannot move container to new hub.";
					}

					// The old parent is captured before ParentId is overwritten, so the cascading
					// link can be removed from the right owner. Three saves follow: the new parent
					// and constraints, then the unlink from the old owner (hub or container), then
					// the link to the new owner.
					var oldparentid = c.ParentId;
					c.ParentId = newparentid;
					c.UpdateConstraints();
					c.UpdateAuthorizationPath();
					s.SaveChanges();

					if (oldparentid == null)
					{
						var h = s.Load<Hub>(c.HubId);
						s.Advanced.RemoveCascadingChildDocuments(h, containerid);
					}
					else
					{
						var p = s.Load<DataContainer>(oldparentid);
						s.Advanced.RemoveCascadingChildDocuments(p, containerid);
					}
					s.SaveChanges();

					if (c.ParentId == null)
					{
						var h = s.Load<Hub>(c.HubId);
						s.Advanced.AddCascadingChildDocuments(h, containerid);
					}
					else
					{
						var p = s.Load<DataContainer>(newparentid);
						s.Advanced.AddCascadingChildDocuments(p, containerid);
					}
					s.SaveChanges();

					_logger.Elapsed("MoveContainer", sw);
					_logger.Info("Moved {0} to {1}.", containerid, newparentid);
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		#endregion

		#region Connections

		/// <summary>
		/// Same lookup as ResolveContainerName, with the key built from hub, container and name. A
		/// connection at the hub root uses an empty middle part.
		/// </summary>
		public string ResolveConnectionName(string execid, string name, string hubid, string containerid)
		{
			Stopwatch sw = Stopwatch.StartNew();
			if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
			{
				return "Permission denied.";
			}

			DataConnection result = null;
			using (var s = _store.OpenSession())
			{
				result = s.LoadByUniqueConstraint<DataConnection>(x => x.UniqueId, hubid + ":" + containerid + ":" + name);
			}
			_logger.Elapsed("ResolveConnectionName", sw);
			return (result == null) ? null : result.Id;
		}

		public object CreateConnection(string execid, string hubid, string containerid, string datatype, DataConnectionDto connection)
		{
			// Forwards to the seven-argument overload with false and null as its last two
			// arguments.
			return CreateConnection(execid, hubid, containerid, datatype, connection, false, null);
		}

		public string UpdateConnection(string execid, string id, DataConnectionDto update)
		{
			return base.UpdateConnection(execid, id, update);
		}

		public string DeleteConnection(string execid, string id)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting {0}.", id);
				if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, id))
				{
					return "Permission denied.";
				}

				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataConnection>(id);

					s.Delete(c);
					s.SaveChanges();
				}

				_logger.Info("Deleted {0}.", id);
				_logger.Elapsed("DeleteConnection", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		public object LoadConnection(string execid, string id)
		{
			// A two-argument call binds to this overload and not to the one with the optional
			// flag, because C# prefers the candidate without defaulted parameters. Either way the
			// result is a DTO.
			return base.LoadConnection(execid, id, true);
		}

		public object LoadConnection(string execid, string id, bool dto = true)
		{
			return base.LoadConnection(execid, id, dto);
		}

		/// <summary>
		/// Sends the connection as JSON to the "data/testconnection" endpoint of the REST client
		/// built from the instance. The execid and hubid placeholders in the URL are filled by
		/// AddUrlSegment.
		/// </summary>
		public object RequestConnectionTest(string execid, string hubid, DataConnectionDto connection)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
				{
					return "Permission denied.";
				}

				var client = ApiUtil.GetRestClient(_instance, true);
				var request = new RestRequest("data/testconnection?execid={execid}&hubid={hubid}", Method.POST);
				request.AddUrlSegment("execid", execid);
				request.AddUrlSegment("hubid", hubid);
				request.RequestFormat = DataFormat.Json;
				request.AddBody(connection);
				var response = client.Execute(request);

				// Any status other than OK becomes an exception carrying the status description.
				// The catch returns it as an error result.
				if (response.StatusCode != HttpStatusCode.OK)
				{
					throw new Exception(response.StatusDescription);
				}

				_logger.Elapsed("RequestConnectionTest", sw);
				// The body is parsed without a target type, so the caller gets a generic JSON
				// object.
				return JsonConvert.DeserializeObject(response.Content);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Tests the connection inside this process. The DTO is mapped to the concrete
		/// DataConnection subtype chosen by its DataType, and that subtype's Test method runs.
		/// </summary>
		public object TestConnection(string execid, string hubid, DataConnectionDto connection)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
				{
					return "Permission denied.";
				}

				var targetType = TypeUtil.GetDataConnectionType(connection.DataType);
				// If the mapped object is not a DataConnection, the as-cast yields null and Test
				// throws. The catch then returns that error.
				var toTest = _mapper.Map(connection, typeof(DataConnectionDto), targetType) as DataConnection;
				var output = toTest.Test();

				_logger.Elapsed("TestConnection", sw);
				_logger.Info("Tested connection.");

				return output;
			}
			catch (Exception ex)
			{
				// Unlike the other methods, this one logs message and stack trace itself and
				// returns GetErrorMessage instead of ExceptionAsError.
				_logger.Error("Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				return ex.GetErrorMessage();
			}
		}

		public string SetAccess(string execid, string connectionid, string userorusergroupid, bool allowaccess)
		{
			var sw = Stopwatch.StartNew();
			// Builds the "connectionid/subjectid" text passed to each grant or revoke call.
			Func<string> ev = () => connectionid + "/" + userorusergroupid;

			// The permission check and the "user/1" refusal run outside the try block, so an
			// exception from IsAllowed reaches the caller.
			if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, connectionid))
			{
				return "Permission denied.";
			}

			if (userorusergroupid == "user/1")
			{
				return "Cannot set access for admin.";
			}

			try
			{
				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataConnection>(connectionid);
					var h = c.HubId;
				}

				// Ids starting with "user/" are treated as users. Every other id is treated as a
				// user group.
				if (userorusergroupid.StartsWith("user/"))
				{
					if (allowaccess)
					{
						_auth.GrantOperationToUser<DataConnection>(
							connectionid, new Enum[] { DataConnection.Operation.AccessDataConnection },
							userorusergroupid, ev());
					}
					else
					{
						_auth.RevokeOperationFromUser<DataConnection>(
							connectionid, new Enum[] { DataConnection.Operation.AccessDataConnection },
							userorusergroupid, ev());
					}
				}
				else
				{
					// For the everyone group, the "usergroup/" prefix is removed and the remainder
					// names the Hub whose Member security group replaces the id. For example,
					// "usergroup/xyz" becomes the Member group for "xyz". The log line below
					// records the replaced id.
					if (UserGroup.IsEveryoneGroup(userorusergroupid))
					{
						userorusergroupid = _auth.GetSecurityGroupId<Hub>(
							userorusergroupid.Remove(0, "usergroup/".Length), Hub.Role.Member);
					}

					// Only the AccessDataConnection operation is granted or revoked, never modify
					// rights.
					if (allowaccess)
					{
						_auth.GrantOperationToUserGroup<DataConnection>(connectionid,
							new Enum[] { DataConnection.Operation.AccessDataConnection },
							userorusergroupid, ev());
					}
					else
					{
						_auth.RevokeOperationFromUserGroup<DataConnection>(connectionid,
							new Enum[] { DataConnection.Operation.AccessDataConnection },
							userorusergroupid, ev());
					}
				}

				_logger.Elapsed("SetAccess", sw);
				_logger.Info("Set access on {0} for {1} to {2}.", connectionid, userorusergroupid, allowaccess);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		/// <summary>
		/// A null containerid moves the connection to the hub root. In that case the "Nothing to
		/// do." check doesn't apply, so a root connection moved to the root is unlinked from the
		/// hub and relinked.
		/// </summary>
		public string MoveConnection(string execid, string hubid, string connectionid, string containerid)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
				{
					return "Permission denied.";
				}

				using (var s = _store.OpenSession())
				{
					var c = s.Load<DataConnection>(connectionid);

					if (containerid != null)
					{
						var p = s.Load<DataContainer>(containerid);
						// Both the target container and the connection must belong to hubid.
						if (p.HubId != hubid || c.HubId != hubid)
						{
							return "Cannot move connection to new hub.";
						}
						if (p.Id == c.ContainerId)
						{
							return "Nothing to do.";
						}
					}
					else
					{
						if (c.HubId != hubid)
						{
							return "Cannot move connection to new hub.";
						}
					}

					// The same three-save relink as in MoveContainer follows: persist the new
					// container id and constraints, unlink from the old owner (hub when it was at
					// the root), then link under the new owner.
					var oldparentid = c.ContainerId;
					c.ContainerId = containerid;
					c.UpdateConstraints();
					c.UpdateAuthorizationPath();
					s.SaveChanges();

					if (oldparentid == null)
					{
						var h = s.Load<Hub>(c.HubId);
						s.Advanced.RemoveCascadingChildDocuments(h, connectionid);
					}
					else
					{
						var p = s.Load<DataContainer>(oldparentid);
						s.Advanced.RemoveCascadingChildDocuments(p, connectionid);
					}
					s.SaveChanges();

					if (c.ContainerId == null)
					{
						var h = s.Load<Hub>(c.HubId);
						s.Advanced.AddCascadingChildDocuments(h, connectionid);
					}
					else
					{
						var p = s.Load<DataContainer>(containerid);
						s.Advanced.AddCascadingChildDocuments(p, connectionid);
					}
					s.SaveChanges();

					_logger.Elapsed("MoveConnection", sw);
					_logger.Info("Moved {0} to {1}.", connectionid, containerid);
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		#endregion

		#region Views

		/// <summary>
		/// Access is derived from the view's connection, so the view must be loaded before the
		/// check. A missing id makes i null, and the resulting exception is returned as an error.
		/// </summary>
		public object LoadView(string execid, string id)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				DataViewDto result;
				using (var s = _store.OpenSession())
				{
					var i = s.Load<DataView>(id);
					if (!_auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, i.DataConnectionId))
					{
						return "Permission denied.";
					}
					result = _mapper.Map<DataViewDto>(i);
				}

				_logger.Elapsed("LoadView", sw);
				return result;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Reads only the connection document's metadata and takes its cascade-delete id list.
		/// SingleOrDefault gives the id when there is exactly one entry and null when there are
		/// none. Two or more entries, a missing document or a missing key all throw, and the empty
		/// catch turns that into null.
		/// </summary>
		public string GetDefaultViewId(DataConnectionDto dto)
		{
			try
			{
				var meta = this._store.DatabaseCommands.Head(dto.Id);
				return meta.Metadata["Raven-Cascade-Delete-Documents"].Values<string>().SingleOrDefault();
			}
			catch {}

			return null;
		}

		/// <summary>
		/// HubId, DataConnectionId and DataType are copied from the stored connection, overriding
		/// the DTO. ContainsDocuments is true only for connections whose DataType is exactly
		/// "FileSystem".
		/// </summary>
		public object CreateView(string execid, string connectionid, DataViewDto view)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Creating view {0}.", view.Name);
				if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, connectionid))
				{
					return "Permission denied.";
				}
				if (string.IsNullOrWhiteSpace(view.Name))
				{
					return "Data view name cannot be null.";
				}
				if (view.Name.Contains(":"))
				{
					return "Invalid character in Name.";
				}

				var dv = _mapper.Map<DataView>(view);

				using (var s = _store.OpenSession())
				{
					var dc = s.Load<DataConnection>(connectionid);
					dv.HubId = dc.HubId;
					dv.DataConnectionId = connectionid;
					dv.DataType = dc.DataType;
					dv.UpdateConstraints();
					dv.ContainsDocuments = dc.DataType == "FileSystem";

					// The view is saved once before its authorization path is set and it is linked
					// as a cascading child of the connection. The second save persists both
					// changes.
					s.Store(dv);
					s.SaveChanges();
					dv.UpdateAuthorizationPath();
					s.Advanced.AddCascadingChildDocuments(dc, dv.Id);
					s.SaveChanges();

					// A refresh of the new view is requested while the session is still open.
					RequestDataRefresh(execid, connectionid, dv.Id);
				}

				_logger.Info("Created {0}.", dv.Id);

				_logger.Elapsed("CreateView", sw);
				return _mapper.Map<DataViewDto>(dv);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		public string RequestDataRefresh(string execid, string connectionid, string viewid)
		{
			return base.RequestDataRefresh(execid, connectionid, viewid);
		}

		/// <summary>
		/// The first check uses the connection named in the DTO. The check inside the session
		/// repeats it against the stored view's connection, since the two ids need not match. Both
		/// must pass before anything is written.
		/// </summary>
		public string UpdateView(string execid, string id, DataViewDto update)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Updating {0}.", id);
				if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, update.DataConnectionId))
				{
					return "Permission denied.";
				}
				if (update.Name.Contains(":"))
				{
					return "Invalid character in Name.";
				}

				using (var s = _store.OpenSession())
				{
					var i = s.Load<DataView>(id);
					if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, i.DataConnectionId))
					{
						return "Permission denied.";
					}
					i = _mapper.Map(update, i);
					i.UpdateConstraints();
					i.UpdateAuthorizationPath();

					try
					{
						// NextRunTime is the next cron occurrence after the current UTC time. For
						// example, "0 * * * *" at 10:15 gives 11:00. A null or unparsable Crontab
						// throws, and the empty catch leaves NextRunTime as the mapping left it.
						i.NextRunTime = CrontabSchedule.Parse(i.Crontab).GetNextOccurrence(DateTime.UtcNow);
					}
					catch {}

					s.SaveChanges();

					// The refresh uses the view's DataConnectionId after mapping and runs only
					// after the save.
					RequestDataRefresh(execid, i.DataConnectionId, id);
				}

				_logger.Info("Updated {0}.", id);

				_logger.Elapsed("UpdateView", sw);
				return null;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Permission comes from the view's connection, so the view is loaded first. The "Deleted"
		/// line is logged at Debug, not Info.
		/// </summary>
		public string DeleteView(string execid, string id)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting {0}.", id);

				using (var s = _store.OpenSession())
				{
					var i = s.Load<DataView>(id);
					if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, i.DataConnectionId))
					{
						return "Permission denied.";
					}

					s.Delete(i);

					s.SaveChanges();
				}

				_logger.Debug("Deleted {0}.", id);

				_logger.Elapsed("DeleteView", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
			return null;
		}

		/// <summary>
		/// Sends the view as JSON to the "data/getdata" endpoint of the instance's REST client.
		/// Unlike RequestConnectionTest, a non-OK status is returned as text rather than thrown.
		/// </summary>
		public object RequestViewResults(string execid, string hubid, DataViewDto view)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, view.DataConnectionId))
				{
					return "Permission denied.";
				}

				var client = ApiUtil.GetRestClient(_instance, true);
				var request = new RestRequest("data/getdata?execid={execid}&hubid={hubid}", Method.POST);
				request.AddUrlSegment("execid", execid);
				request.AddUrlSegment("hubid", hubid);
				request.RequestFormat = DataFormat.Json;
				request.AddBody(view);
				var response = client.Execute(request);

				object result;

				if (response.StatusCode == HttpStatusCode.OK)
				{
					// The body is first read as an array of DataItem. If that fails, it is read as
					// a JSON string.
					try
					{
						result = JsonConvert.DeserializeObject(response.Content, typeof(DataItem[]));
					}
					catch
					{
						result = JsonConvert.DeserializeObject(response.Content, typeof(string));
					}
				}
				else
				{
					result = response.StatusDescription;
				}

				_logger.Elapsed("RequestViewResults", sw);
				return result;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Runs the view inside this process against its stored connection. The result is whatever
		/// GetData on the concrete view type returns, or a message string.
		/// </summary>
		public object GetViewResults(string execid, string hubid, DataViewDto view)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				if (!_auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, view.DataConnectionId))
				{
					return "Permission denied.";
				}

				DataConnection dataConnection;
				using (var s = _store.OpenSession())
				{
					// The session closes right after the load, so the decryption below changes
					// only the in-memory connection and is never saved.
					dataConnection = s.Load<DataConnection>(view.DataConnectionId);
				}

				// Convert to appropriate type
				var targetType = TypeUtil.GetDataViewType(view.DataType);
				// The DTO is converted to the concrete DataView subtype named by its DataType. A
				// failed cast leaves toTest null, and the exception that follows is returned as an
				// error.
				var toTest = _mapper.Map(view, typeof(DataViewDto), targetType) as DataView;

				// create a guid if the dataview does not have one
				if (toTest.Guids.Count() == 0)
				{
					// The view gets a fresh Guid, and Guids becomes a single-entry map under the
					// key "_".
					toTest.Guid = System.Guid.NewGuid().ToHexatridecimalString();
					toTest.Guids = new Dictionary<string, string>()
					          	{
					          		{ "_", toTest.Guid }
					          	};
				}

				// get the setup
				var settings = this._instance.Load().Settings;
				DecryptConnection(ref dataConnection);

				// get the max records
				var maxrecords = SettingsUtil.GetDataViewMaxRecords(settings);

				// get the timeout
				var timeout = SettingsUtil.GetDataViewRealtimeTimeout(settings, dataConnection);

				// Either flag makes the run personalized. The caller's id and username are then
				// passed on, with the username read from the caller's own user DTO.
				if (view.IsPersonalized || dataConnection.IsPersonalized)
				{
					var user = (_users.Load(execid, execid) as UserDto).Username;
					var output = toTest.GetData(dataConnection, CancellationToken.None, maxrecords, timeout, execid, user);
					_logger.Elapsed("GetViewResults", sw);
					return output;
				}
				else
				{
					var output = toTest.GetData(dataConnection, CancellationToken.None, maxrecords, timeout);
					_logger.Elapsed("GetViewResults", sw);
					return output;
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Same lookup pattern as the other Resolve methods, keyed by hub, connection and view
		/// name.
		/// </summary>
		public string ResolveViewName(string execid, string name, string hubid, string connectionid)
		{
			Stopwatch sw = Stopwatch.StartNew();
			if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
			{
				return "Permission denied.";
			}

			DataView result;
			using (var s = _store.OpenSession())
			{
				result = s.LoadByUniqueConstraint<DataView>(x => x.UniqueId, hubid + ":" + connectionid + ":" + name);
			}
			_logger.Elapsed("ResolveViewName", sw);
			return (result == null) ? null : result.Id;
		}

		/// <summary>
		/// Only the literal caller id "user/1" may check out a view. Success stores a
		/// DataViewCheckout document for the view and returns true. A failure returns a message
		/// string, not an exception result.
		/// </summary>
		public object CheckOutView(string execid, string id)
		{
			var stopWatch = Stopwatch.StartNew();

			if (execid != "user/1")
			{
				return "Permission denied.";
			}

			try
			{
				using (var s = this._store.OpenSession())
				{
					var obj = new DataViewCheckout { DataViewId = id };
					s.Store(obj);
					s.SaveChanges();
				}

				this._logger.Elapsed("CheckOutView", stopWatch);

				return true;
			}
			catch (Exception ex)
			{
				var message = string.Format("Unable to checkout dataview {0}", id);
				return string.Format("{0}: {1}", message, ex.Message);
			}
		}

		/// <summary>
		/// Also restricted to "user/1". The checkout is found by its DataViewId unique constraint.
		/// The method returns false when none exists, and true after deleting it.
		/// </summary>
		public object CheckInView(string execid, string id)
		{
			var stopWatch = Stopwatch.StartNew();

			if (execid != "user/1")
			{
				return "Permission denied.";
			}

			try
			{
				using (var s = this._store.OpenSession())
				{
					var checkout = s.LoadByUniqueConstraint<DataViewCheckout>(x => x.DataViewId, id);
					if (checkout == null)
					{
						return false;
					}

					s.Delete<DataViewCheckout>(checkout);
					s.SaveChanges();
				}

				this._logger.Elapsed("CheckOutView", stopWatch);

				return true;
			}
			catch (Exception ex)
			{
				var message = string.Format("Unable to checkout dataview {0}", id);
				return string.Format("{0}: {1}", message, ex.Message);
			}
		}

		#endregion

		#region Data

		/// <summary>
		/// Distinct comes before ToDictionary, which would throw on a duplicate key. For example,
		/// ["a","b","a"] becomes {a: [], b: []} with no parameters per item. A null array throws
		/// ArgumentNullException here, and this method doesn't catch it.
		/// </summary>
		public object GetData(string execid, string[] guids, string dashboardguid = null)
		{
			var r =
				guids
					.Distinct()
					.ToDictionary(x => x, x => new DataParameter[0]);

			return this.GetData(execid, dashboardguid, r);
		}

		public object GetData(string execid, string dashboardguid = null, IDictionary<string, DataParameter[]> dataitemmap = null)
		{
			// Forwards to the four-argument base overload with true as its last argument.
			return this.GetData(execid, dashboardguid, dataitemmap, true);
		}

		/// <summary>
		/// The flag selects the operation used to filter connections, views and tables: modify
		/// rights when it is true, access rights otherwise. Containers are not filtered by
		/// permission.
		/// </summary>
		public object Browse(string execid, string hubid, string nodeid, bool onlyshowadminableitems)
		{
			var sw = Stopwatch.StartNew();
			Func<Enum> connectionoperation = () => onlyshowadminableitems ? DataConnection.Operation.ModifyDataConnection : DataConnection.Operation.AccessDataConnection;

			if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
			{
				return "Permission denied.";
			}

			DataHierarchy.Result result;
			using (var s = _store.OpenSession())
			{
				// SingleOrDefault returns null when the index has no row for this hub and node,
				// and throws when it has more than one.
				result =
					s.Query<DataHierarchy.Result, DataHierarchy>()
						.Where(x => x.HubId == hubid && x.Node == nodeid)
						.SingleOrDefault();
			}

			// With no index row, a null node yields an empty root result. A named node yields an
			// empty result if the document exists and null if it doesn't.
			if (result == null)
			{
				if (nodeid == null)
				{
					// Hub does not exist yet, return an empty container
					return new DataHierarchy.Result() { HubId = hubid, Node = null, Children = new string[0] };
				}
				else
				{
					using (var s = this._store.OpenSession())
					{
						var exists = s.Advanced.DocumentStore.DatabaseCommands.Get(nodeid) != null;
						if (exists)
						{
							result = new DataHierarchy.Result() { HubId = hubid, Node = nodeid, Children = new string[0] };
						}
						else
						{
							return null;
						}
					}
				}
			}

			// filter strings that don't start with the appropriate prefix
			var containers = result.Children.Where(x => x.StartsWith("datacontainer/")).ToArray();
			// Only children with the four known prefixes are kept, reordered as containers,
			// connections, views, then tables. Connection entries are checked against the text
			// before the first ':'. View and table entries are checked against the text after it,
			// so "x:y:z" is checked against "x" or "y". A view or table entry without ':' throws
			// IndexOutOfRangeException, and this method doesn't catch it.
			var datasources =
				result.Children.Where(x => x.StartsWith("dataconnection/"))
					.Select(x => new { ContainerId = x.Split(':')[0], Item = x })
					.Where(x => this._auth.IsAllowed(execid, connectionoperation(), x.ContainerId))
					.Select(x => x.Item)
					.ToArray();
			var dataviews =
				result.Children.Where(x => x.StartsWith("dataview/"))
					.Select(x => new { ContainerId = x.Split(':')[1], Item = x })
					.Where(x => this._auth.IsAllowed(execid, connectionoperation(), x.ContainerId))
					.Select(x => x.Item)
					.ToArray();
			var tables =
				result.Children.Where(x => x.StartsWith("table/"))
					.Select(x => new { ContainerId = x.Split(':')[1], Item = x })
					.Where(x => this._auth.IsAllowed(execid, connectionoperation(), x.ContainerId))
					.Select(x => x.Item)
					.ToArray();

			result.Children =
				containers
					.Concat(datasources)
					.Concat(dataviews)
					.Concat(tables)
					.ToArray();

			this._logger.Elapsed("Browse", sw);
			return result;
		}


		public void UpdateView(string execid, string viewid)
		{
			base.UpdateView(execid, viewid);
		}

		/// <summary>
		/// Calls the overload with an out parameter and discards the data size it reports.
		/// </summary>
		public void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token)
		{
			var sizeofdata = 0L;

			this.UpdateView(execid, viewid, isinterrupred, token, out sizeofdata);
		}

		public void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token, out long sizeofdata)
		{
			base.UpdateView(execid, viewid, isinterrupred, token, out sizeofdata);
		}

		public void UpdateViews(string execid, string[] viewids, CancellationToken token)
		{
			base.UpdateViews(execid, viewids, token);
		}

		#endregion

		public object LookupDataItems(string execid, string[] guids)
		{
			// Forwards to the five-argument overload with null, false and false as the extra
			// arguments.
			return this.LookupDataItems(execid, guids, null, false, false);
		}
	}
}
