/*
 * Creates, updates and loads data connections and refreshes data views against a RavenDB store.
 * When ProcessUtil reports that the process is the core service, the work runs locally; otherwise
 * the same call is sent over REST to the instance API and its result is passed back. Connection
 * properties are encrypted with the shared database key before they are saved and decrypted after
 * they are loaded, so callers see plain values. UpdateView loads a view and its connection, then
 * fetches data for each effective user and stores each item as an attachment. It deletes
 * attachments that are no longer referenced, then records a status and the next cron run on the
 * view. The materialize methods read those attachments back using the same key scheme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AutoMapper;
using NCrontab;
using NLog;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Connection;
using RestSharp;
using Raven.Imports.Newtonsoft.Json;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Core.Dto;
using Velrania.Server.Indexes;

namespace Velrania.Server.Core.Services
{
    /// <summary>
    /// Derived services supply the logger. All fields are set once in the constructor and are
    /// shared by every method below.
    /// </summary>
    public abstract class DataServiceBase
    {
        #region Fields

        internal readonly IDocumentStore _store;
        internal readonly IAuthorizationService _auth;
        internal readonly IInstanceService _instance;
        internal readonly IMappingEngine _mapper;

        /// <summary>
        /// Each derived class supplies this logger; it is used for debug, timing, warning and error
        /// output throughout.
        /// </summary>
        internal abstract Logger _logger { get; }

        #endregion

        #region Ctors

        public DataServiceBase(IDocumentStore store, IAuthorizationService auth, 
            IInstanceService instance, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _instance = instance;
            _mapper = mapper;
        }

        #endregion

        #region Methods - Data Connections

        /// <summary>
        /// Returns a DataConnectionDto on success or a string describing the failure, so callers
        /// must check the result's type. When index is given, it is called once to set c.Index.
        /// </summary>
        internal object CreateConnection(string execid, string hubid, string containerid, string datatype, 
            DataConnectionDto connection, bool iskpi, Func<int> index = null)
        {
            if (ProcessUtil.IsRunningInCoreService(_store))
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    _logger.Debug("Creating connection {0}.", connection.Name);
                    // The permission is checked against the hub, even when the connection goes
                    // into a container.
                    if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
                        return "Permission denied.";
                    if (connection.Name.Contains(":"))
                        return "Invalid character in Name.";
                    var c = _mapper.Map<DataConnectionDto, DataConnection>(connection);
                    c.HubId = hubid;
                    c.ContainerId = containerid;
                    c.DataType = datatype;
                    c.IsKpi = iskpi;
                    if (index != null)
                        c.Index = index();
                    // Properties are encrypted before Store so that only the encrypted form is
                    // written.
                    c.UpdateConstraints();
                    EncryptConnection(ref c);
                    using (var j = _store.OpenSession())
                    {
                        j.Store(c);
                        // The document is saved first, then linked as a cascading child of its
                        // parent and saved again together with its authorization path. The parent
                        // is the hub when containerid is null and the container otherwise.
                        j.SaveChanges();
                        if (containerid == null)
                        {
                            var parent = j.Load<Hub>(hubid);
                            j.Advanced.AddCascadingChildDocuments(parent, c.Id);
                        }
                        else
                        {
                            var parent = j.Load<DataContainer>(containerid);
                            j.Advanced.AddCascadingChildDocuments(parent, c.Id);
                        }
                        c.UpdateAuthorizationPath();
                        j.SaveChanges();
                    }
                    // Security is applied after the session is disposed, using the Id assigned
                    // during the save.
                    _auth.ApplySecurity(c);
                    _logger.Info("Created {0}.", c.Id);
                    _logger.Elapsed("CreateConnection", stopwatch);
                    // Only the in-memory copy is decrypted, so the returned DTO carries plain
                    // properties while the stored document stays encrypted.
                    DecryptConnection(ref c);
                    return _mapper.Map<DataConnection, DataConnectionDto>(c);
                }
                catch (Exception ex)
                {
                    // Exceptions are not rethrown; the value produced by ExceptionAsError becomes
                    // the result.
                    return _logger.ExceptionAsError(ex);
                }
            }
            else
            {
                // The arguments travel as URL segments and the DTO as the JSON body. A null
                // containerid is sent as an empty string, and a non-OK response returns its status
                // description.
                var request = new RestRequest(Method.POST);
                request.Resource = "data/createconnection" +
                    "?execid={execid}" +
                    "&hubid={hubid}" +
                    "&containerid={containerid}" +
                    "&datatype={datatype}" +
                    "&iskpi={iskpi}";
                request.AddUrlSegment("execid", execid);
                request.AddUrlSegment("hubid", hubid);
                request.AddUrlSegment("containerid", containerid ?? string.Empty);
                request.AddUrlSegment("datatype", datatype);
                request.AddUrlSegment("iskpi", iskpi ? "true" : "false");
                request.AddJsonBody(connection);
                var response = ApiUtil.GetRestClient(_instance, throwError: true).Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                    return JsonConvert.DeserializeObject<DataConnectionDto>(response.Content);
                else
                    return response.StatusDescription;
            }
        }

        /// <summary>
        /// Returns null on success or an error message; it never returns the updated connection.
        /// </summary>
        internal string UpdateConnection(string execid, string id, DataConnectionDto update)
        {
            if (ProcessUtil.IsRunningInCoreService(_store))
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    _logger.Debug("Updating {0}.", id);
                    if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, id))
                        return "Permission denied.";
                    if (update.Name.Contains(":"))
                        return "Invalid character in Name.";
                    using (var j1 = _store.OpenSession())
                    {
                        var c = j1.Load<DataConnection>(id);
                        // The loaded document is decrypted so the DTO values are merged over plain
                        // properties, then re-encrypted before SaveChanges. The session tracks
                        // this instance, so the changes are written to the stored document.
                        DecryptConnection(ref c);
                        c = _mapper.Map<DataConnectionDto, DataConnection>(update, c);
                        c.UpdateConstraints();
                        c.UpdateAuthorizationPath();
                        EncryptConnection(ref c);
                        j1.SaveChanges();
                    }
                    _logger.Info("Updated {0}.", id);
                    _logger.Elapsed("UpdateConnection", stopwatch);
                    return null;
                }
                catch (Exception ex)
                {
                    return _logger.ExceptionAsError(ex);
                }
            }
            else
            {
                var request = new RestRequest(Method.POST);
                request.Resource = "data/updateconnection" +
                    "?execid={execid}" +
                    "&id={id}";
                request.AddUrlSegment("execid", execid);
                request.AddUrlSegment("id", id);
                request.AddJsonBody(update);
                var response = ApiUtil.GetRestClient(_instance, throwError: true).Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                    return null;
                else
                    return response.StatusDescription;
            }
        }

        /// <summary>
        /// With dto false, the decrypted DataConnection document itself is returned; UpdateView
        /// relies on this. Any failure is returned as a string.
        /// </summary>
        internal object LoadConnection(string execid, string id, bool dto = true)
        {
            if (ProcessUtil.IsRunningInCoreService(_store))
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    object result;
                    using (var j = _store.OpenSession())
                    {
                        // Access is checked before the load, and a missing document produces
                        // "Connection not found." instead of an exception.
                        if (!_auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, id))
                            return "Permission denied.";
                        var c = j.Load<DataConnection>(id);
                        if (c == null) return "Connection not found.";
                        DecryptConnection(ref c);
                        result = dto 
                            ? _mapper.Map<DataConnection, DataConnectionDto>(c)
                            : (object)c;
                    }
                    _logger.Elapsed("LoadConnection", stopwatch);
                    return result;
                }
                catch (Exception ex)
                {
                    return _logger.ExceptionAsError(ex);
                }
            }
            else
            {
                var request = new RestRequest(Method.GET);
                request.Resource = "data/loadconnection" +
                    "?execid={execid}" +
                    "&id={id}" +
                    "&dto={dto}";
                request.AddUrlSegment("execid", execid);
                request.AddUrlSegment("id", id);
                request.AddUrlSegment("dto", dto ? "true" : "false");
                var response = ApiUtil.GetRestClient(_instance, throwError: true).Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The type used for deserialization follows the same dto flag that was sent to
                    // the remote side.
                    if (dto)
                        return JsonConvert.DeserializeObject<DataConnectionDto>(response.Content);
                    else
                        return JsonConvert.DeserializeObject<DataConnection>(response.Content);
                }
                else
                {
                    _logger.Error(response.StatusDescription);
                    return response.StatusDescription;
                }
            }
        }
        #endregion

        #region Methods - Data Views

        /// <summary>
        /// Always posts to data/updateview on the instance API, even inside the core service, and
        /// only the connection's modify permission is checked here. A non-OK response is turned
        /// into an exception whose message prefers StatusDescription, then ErrorMessage. That
        /// exception is caught below and returned as text, and null means the refresh was accepted.
        /// </summary>
        internal string RequestDataRefresh(string execid, string connectionid, string viewid)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (!_auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, connectionid))
                    return "Permission denied.";
                var client = ApiUtil.GetRestClient(_instance, throwError: true);
                var request = new RestRequest(Method.POST);
                request.Resource = "data/updateview" +
                    "?execid={execid}" +
                    "&viewid={viewid}";
                request.AddUrlSegment("execid", execid);
                request.AddUrlSegment("viewid", viewid);
                var response = client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new ApplicationException(response.StatusDescription ??
                        response.ErrorMessage ?? "Unknown error");
                _logger.Elapsed("RequestDataRefresh", stopwatch);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Convenience overload that is never interrupted, has no cancellation and discards the
        /// data size.
        /// </summary>
        internal void UpdateView(string execid, string viewid)
        {
            UpdateView(execid, viewid, () => false, default(CancellationToken));
        }

        internal void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token)
        {
            long sizeOfData = 0;
            UpdateView(execid, viewid, isinterrupred, token, out sizeOfData);
        }

        /// <summary>
        /// sizeofdata totals the Data lengths of every freshly fetched item across all users.
        /// isinterrupred is consulted only once, before any work starts.
        /// </summary>
        internal void UpdateView(string execid, string viewid, Func<bool> isinterrupred, CancellationToken token, out long sizeofdata)
        {
            sizeofdata = 0;
            if (isinterrupred())
                return;
            // gather all required info upfront
            var type = null as Type;
            var view = null as DataView;
            var connection = null as DataConnection;
            var error = null as Exception;
            var personalized = false;
            var warning = false;
            var results = new List<DataItem>(); // collect all results here
            var userErrors = new List<Tuple<UserDto, string>>();
            var rawGuids = new Dictionary<string, string>(); // collect underlying data guids from harvesters
            // Phase one loads the view, maps it into the concrete type for its DataType, and gets
            // the decrypted connection through LoadConnection, which also checks the caller's
            // access. A denial or a missing connection comes back as a string, so connection
            // becomes null and a later access to it throws. Every failure is held in error so that
            // phase three can still record it on the view.
            using (var j1 = _store.OpenSession())
            {
                try
                {
                    view = j1.Load<DataView>(viewid);
                    type = TypeUtil.GetDataViewType(view.DataType);
                    var viewsafe = _mapper.Map(view, typeof(DataView), type) as DataView;
                    connection = LoadConnection(execid, viewsafe.DataConnectionId, dto: false) as DataConnection;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            if (error == null)
            {
                try
                {
                    var settings = _instance.Load().Settings;
                    var maxrecords = SettingsUtil.GetDataViewMaxRecords(settings);
                    var datasourcetimeout = SettingsUtil.GetDataViewUpdateTimeout(settings, connection);
                    var isrealtime = view.IsRealtime;
                    personalized = view.IsPersonalized || connection.IsPersonalized;
                    var dataitemkeys = new List<string>();
                    // for each user in personalized use cases
                    var users = !personalized
                        ? new UserDto[1]
                        : _auth.GetEffectiveUsersWhoCanExplicitlyPerformOperation(connection.Id, DataConnection.Operation.AccessDataConnection)
                            as UserDto[];
                    foreach (var user in users)
                    {
                        // materialize view
                        var viewcopy = _mapper.Map(view, typeof(DataView), type) as DataView;
                        var userdataitems = null as object;
                        if (isrealtime)
                        {
                            // A realtime view yields one placeholder item and fetches no data now;
                            // this is why MaterializeData skips realtime items.
                            var realtimedataitem = viewcopy.GetRealtimeDataItem(connection);
                            if (personalized)
                                realtimedataitem.UserId = user.Id;
                            var realtimedataitems = new[] { realtimedataitem };
                            userdataitems = realtimedataitems;
                        }
                        else
                        {
                            // use a single dataitem in non-personalized context
                            // or filter the data items between users in a personalized context
                            if (personalized)
                                userdataitems = viewcopy.GetData(connection, token, maxrecords, datasourcetimeout, user.Id, user.Username);
                            else
                                userdataitems = viewcopy.GetData(connection, token, maxrecords, datasourcetimeout);
                        }
                        // A DataItem[] means the fetch succeeded; any other result is treated as
                        // an error message.
                        if (userdataitems is DataItem[])
                        {
                            viewcopy.UpdateGuids();
                            var userdataitemssize = (userdataitems as DataItem[]).Sum(o => (o.Data != null) ? o.Data.Length : 0);
                            sizeofdata += userdataitemssize;
                        }
                        else // an error message
                        {
                            var message = userdataitems as string;
                            userErrors.Add(new Tuple<UserDto, string>(user, message));
                            if (personalized)
                                _logger.Error("Failed to update {0} for user {1}: {2}",
                                    view.Id, user.Id, message);
                            else
                                _logger.Error("Failed to update {0}: {1}",
                                    view.Id, message);
                            // Return existing data in cases of an error and personalization - okay
                            if (!personalized) // return the non-personalized data from a prior update, if any
                                userdataitems = view.DataItems.Where(x => x.UserId == null).ToArray();
                            else // return the personalized data for this user, if any
                                userdataitems = view.DataItems.Where(x => x.UserId == user.Id).ToArray();
                        }
                        // persist and collect (non-populated) results
                        if (userdataitems != null)
                        {
                            results.AddRange((DataItem[])userdataitems);
                            // collect underlying data guids
                            foreach (var kp in viewcopy.Guids)
                                rawGuids[kp.Key] = kp.Value;
                            // process attachments
                            if (!isrealtime)
                            {
                                foreach (var dataitems in (DataItem[])userdataitems)
                                {
                                    // An incomplete item sets the view status to Truncated unless
                                    // some user failed. The log names the item as
                                    // "viewId:itemName" only when the user produced more than one
                                    // item, for example two items Sales and Costs, and as the bare
                                    // view id otherwise.
                                    if (!dataitems.IsComplete)
                                    {
                                        warning = true;
                                        if (dataitems.Data != null)
                                        {
                                            var viewiddataname = (((DataItem[])userdataitems).Length > 1)
                                            ? string.Format("{0}:{1}", view.Id, dataitems.Name) : view.Id;
                                            if (personalized)
                                                _logger.Warn("Data for {0} was truncated for user {1}.",
                                                    viewiddataname, user.Id);
                                            else _logger.Warn("Data for {0} was truncated.",
                                                    viewiddataname);
                                        }
                                    }
                                    // load existing data item to resolve old hash
                                    var olddataitemhash = view.DataItems
                                        .Where(x => x.UserId == (personalized ? user.Id : null) && x.Guid == dataitems.Guid)
                                        .Select(x => x.Hash).FirstOrDefault();
                                    // persist attachment (if hash is identical, drop the data and reuse old attachment)
                                    var dataitemkey = PersistDataItem(view, dataitems, olddataitemhash);
                                    dataitemkeys.Add(dataitemkey);
                                }
                            }
                        }
                    }
                    dataitemkeys = dataitemkeys.Distinct().ToList(); // just to be safe
                    var dbc = _store.DatabaseCommands;
                    // Every attachment under "data:dataview:{viewId}:" that was not written or
                    // kept in this run is deleted. For example, a user who lost access is no
                    // longer in users, so that user's key is removed. A realtime view records no
                    // keys, so all of its dataview attachments are removed.
                    var oldkeys = dbc.GetAttachmentHeadersStartingWith(
                        string.Format("data:dataview:{0}:", view.Id), 0, int.MaxValue)
                        .Select(x => x.Key).ToList();
                    var keystodelete = oldkeys.Except(dataitemkeys);
                    foreach (var key in keystodelete)
                        dbc.DeleteAttachment(key, null);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            // Phase three reloads the view in a new session so that the saved status applies to
            // the current document. Rethrowing an earlier error sends it to the catch block, which
            // marks the view Failed.
            using (var j2 = _store.OpenSession())
            {
                try
                {
                    view = j2.Load<DataView>(viewid);
                    if (error != null)
                        throw error;
                    // The "_" entry holds the view's own Guid and is always kept. Any other guid
                    // is kept only if some result item carries it.
                    rawGuids["_"] = view.Guid;
                    view.DataItems = results;
                    view.Guids = rawGuids
                        .Where(x => x.Key == "_" || results.Any(r => r.Guid == x.Value))
                        .ToDictionary(x => x.Key, x => x.Value);
                    // Status precedence: any user error gives Failed, with one line per error;
                    // otherwise a truncation gives Truncated; otherwise the status is Success.
                    if (userErrors.Count > 0)
                    {
                        view.LastStatus = "Failed";
                        view.LastError = string.Join("\n", userErrors.Select(x =>
                            personalized
                            ? string.Format("Failed to update data for user {0}: {1}", x.Item1.Id, x.Item2)
                            : string.Format("Failed to update data: {0}", x.Item2)));
                    }
                    else if (warning)
                    {
                        view.LastStatus = "Truncated";
                        view.LastError = null;
                    }
                    else
                    {
                        view.LastStatus = "Success";
                        view.LastError = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error updating data for {0}: {1}", viewid, ex.Message);
                    if (view != null)
                    {
                        view.LastStatus = "Failed";
                        view.LastError = ex.Message;
                    }
                }
                finally
                {
                    // Runs even after a failure, so LastUpdate is stamped and the view is
                    // saved whenever the view exists. If the crontab cannot be parsed, the exception is swallowed and
                    // NextRunTime keeps its previous value.
                    if (view != null)
                    {
                        var now = DateTime.UtcNow;
                        view.LastUpdate = now;
                        try
                        {
                            view.NextRunTime = CrontabSchedule.Parse(view.Crontab).GetNextOccurrence(now);
                        }
                        catch { }
                        j2.SaveChanges();
                        _logger.Info("Updated data for {0}.", view.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Views are refreshed one after another with a shared token. A failing view records its
        /// own status and does not stop the rest.
        /// </summary>
        internal void UpdateViews(string execid, string[] viewids, CancellationToken token)
        {
            foreach (var viewid in viewids)
                UpdateView(execid, viewid, () => false, token);
        }

        /// <summary>
        /// With no key set, properties are saved unchanged. A new instance of the concrete type for
        /// DataType performs the encryption, so its type-specific rules apply, and only Properties
        /// is copied back; the caller's object is not replaced.
        /// </summary>
        internal void EncryptConnection(ref DataConnection connection)
        {
            var key = SettingsUtil.DB_ENCRYPTION_KEY;
            if (string.IsNullOrWhiteSpace(key)) return;
            var type = TypeUtil.GetDataConnectionType(connection.DataType);
            var objtemp = Activator.CreateInstance(type) as DataConnection;
            objtemp.Properties = connection.Properties;
            objtemp.Encrypt(key);
            connection.Properties = objtemp.Properties;
        }

        /// <summary>
        /// Mirrors EncryptConnection: it does nothing without a key, and otherwise decrypts through
        /// a temporary instance of the concrete type and copies back only Properties.
        /// </summary>
        internal void DecryptConnection(ref DataConnection connection)
        {
            var key = SettingsUtil.DB_ENCRYPTION_KEY;
            if (string.IsNullOrWhiteSpace(key))
            {
                _logger.Trace("Encryption key not set; do nothing.");
                return;
            }
            var type = TypeUtil.GetDataConnectionType(connection.DataType);
            var objtemp = Activator.CreateInstance(type) as DataConnection;
            objtemp.Properties = connection.Properties;
            _logger.Trace(string.Format("Decrypting data connection: {0}", connection.Id));
            objtemp.Decrypt(key);
            connection.Properties = objtemp.Properties;
        }

        /// <summary>
        /// The key has the form "data:dataview:{viewId}:{itemGuid}:{userId}", with an empty userId
        /// when the item is not personalized. If the MD5 matches the old hash, Data is cleared and
        /// nothing is written, but the key is still returned so the existing attachment is kept.
        /// Null Data writes nothing.
        /// </summary>
        internal string PersistDataItem(DataView dataview, DataItem dataitem, string olddataitemhash = null)
        {
            var dataitemkey = string.Format("data:dataview:{0}:{1}:{2}",
                dataview.Id, dataitem.Guid, dataitem.UserId ?? "");
            if (dataitem.Data != null)
            {
                var hash = CryptoUtil.GetMd5(dataitem.Data);
                dataitem.Hash = hash;
                if ((olddataitemhash != null) && (olddataitemhash == hash))
                    dataitem.Data = null;
                else
                {
                    DataUtil.PersistDataItemAsAttachment(_store, dataitemkey, dataitem);
                }
            }
            return dataitemkey;
        }

        /// <summary>
        /// Items in a "dashboard/" container are keyed by the dashboard guid and item guid. All
        /// other items use the same key format as PersistDataItem. Realtime items are left
        /// untouched.
        /// </summary>
        internal void MaterializeData(DataItems.Result dataitem, string dashboardguid)
        {
            if (dataitem.IsRealtime) // realtime data - no materialization needed
                return;
            var dataitemkey = dataitem.ContainerId.StartsWith("dashboard/")
                ? string.Format("data:dashboard:{0}:{1}", dashboardguid, dataitem.Guid)
                : string.Format("data:dataview:{0}:{1}:{2}", dataitem.ViewId, dataitem.Guid, dataitem.UserId ?? "");
            DataUtil.MaterializeDataItemFromAttachment(_store, dataitemkey, dataitem);
        }

        /// <summary>
        /// Uses the same key rules as MaterializeData, but writes the attachment into outputStream
        /// instead of onto the item.
        /// </summary>
        internal void MaterializeDataToStream(Stream outputStream, DataItems.Result dataitem, string dashboardguid)
        {
            if (dataitem.IsRealtime) // realtime data - no materialization needed
                return;
            var dataitemkey = dataitem.ContainerId.StartsWith("dashboard/")
                ? string.Format("data:dashboard:{0}:{1}", dashboardguid, dataitem.Guid)
                : string.Format("data:dataview:{0}:{1}:{2}", dataitem.ViewId, dataitem.Guid, dataitem.UserId ?? "");
            DataUtil.StreamDataItemFromAttachment(outputStream, _store, dataitemkey, dataitem);
        }

        #endregion
    }
}
