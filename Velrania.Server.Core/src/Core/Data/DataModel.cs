/*
 * Defines stored containers with authorization tags and a per-hub, per-parent unique name key,
 * typed text parameters, and views that fetch data and rewrite command text.
 * UpdateAuthorizationPath and UpdateConstraints derive the path, tag and UniqueId from other
 * fields, so they must run again after those fields change. A view's GetData runs the overridable
 * GetDataInternal on a worker thread with a timeout and returns either the result or an error
 * message. Overriding views fill placeholders through ApplyParameters, either as escaped literal
 * text or as provider parameters whose names and binding text come from virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Data
{
    /// <summary>
    /// A stored container within a hub, optionally under another container given by ParentId, which
    /// also serves as its authorization tag.
    /// </summary>
    public class DataContainer : ICombinedConstraints, IAuthorizableEntity, ISecurableEntity
    {
        /// <summary>
        /// Operations granted by AuthorizationMap; their stored text comes from ToAuthString.
        /// </summary>
        public enum Operation { AccessContainer, AdminContainer }

        public DataContainer()
        {
            // An Id ending in a slash lets RavenDB assign the numeric part when the document is
            // first stored.
            this.Id = "datacontainer/";
            // Starts with no grants rather than null.
            this.AuthorizationsAllowed = new AuthorizationEntry[0];
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string HubId { get; set; }
        public string AuthorizationPath { get; set; }

        /// <summary>
        /// Example: HubId 'hubs/1' and Id 'datacontainer/7' give the path
        /// '/hubs/1/datacontainer/7', and the parent becomes the tag.
        /// </summary>
        public void UpdateAuthorizationPath()
        {
            this.AuthorizationPath = "/" + this.HubId + "/" + this.Id;
            this.AuthorizationTag = this.ParentId;
        }

        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }
        public string AuthorizationTag { get; set; }

        public IDictionary<string, string> SecurityGroups { get; set; }

        [UniqueConstraint]
        public string UniqueId { get; set; }

        /// <summary>
        /// The key covers hub, parent and name, so two containers clash only with the same name
        /// under the same parent in the same hub; a root container uses an empty parent, e.g.
        /// 'hubs/1::Sales'.
        /// </summary>
        public void UpdateConstraints()
        {
            this.UniqueId = this.HubId + ":" + (this.ParentId ?? "") + ":" + Name;
        }

        [JsonIgnore]
        public DocumentAuthorization AuthorizationMap
        {
            get
            {
                // Allows both container operations for documents tagged with this container's Id
                // or its hub's, each followed by a slash.
                DocumentAuthorization docAuth = new DocumentAuthorization()
                {
                    Permissions = 
                    {
                        new DocumentPermission()
                        {
                            Allow = true,
                            Operation = Operation.AdminContainer.ToAuthString()
                        },
                        new DocumentPermission()
                        {
                            Allow = true,
                            Operation = Operation.AccessContainer.ToAuthString()
                        }
                    },
                    Tags = 
                    {
                        this.Id + "/",
                        this.HubId + "/",
                    },
                };

                return docAuth;
            }
        }

        [JsonIgnore]
        public string SystemPermissionsScript
        {
            get
            {
                // JavaScript run against the stored document: it keeps only grants whose GrantedBy
                // is 'explicit' and drops all others.
                return
                    @"this.AuthorizationsAllowed = _.filter(this.AuthorizationsAllowed, function(a) { return a.GrantedBy == 'explicit'; });";
            }
        }

        [JsonIgnore]
        public Dictionary<Enum, string[]> ExplicitOperationScripts
        {
            get
            {
                // A new empty map on every read, so no operation has an explicit script.
                return new Dictionary<Enum, string[]>();
            }
        }

        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Type is matched case-insensitively against DATETIME and NUMBER; any other or null type is
    /// handled as a string, and Value is always held as text.
    /// </summary>
    [Serializable]
    public class DataParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }

        public DataParameter()
        {
        }
    }

    public class DataView : ICombinedConstraints, ISecurableEntity, IHasChildAttachments
    {
        public DataView()
        {
            // The trailing slash gives a server-assigned number, as with containers.
            this.Id = "dataview/";
            this.Created = DateTime.UtcNow;
            this.Modified = DateTime.UtcNow;
            
            this.DataItems = new List<DataItem>();
            this.Guid = StringExtensions.ToHexatridecimalString(System.Guid.NewGuid());
            // Starts with the view's own Guid under the key '_'.
            this.Guids = new Dictionary<string, string>() { { "_", this.Guid } };
            this.Properties = new Dictionary<string, string>();
            // A step of 60 in the minute field matches only minute 0, so the default schedule is
            // once an hour.
            this.Crontab = "*/60 * * * *";
        }

        public IDictionary<string, string> Properties { get; set; }
        public string Id { get; set; }
        public string Guid { get; set; }
        public string DataType { get; set; }
        public string HubId { get; set; }
        public string DataConnectionId { get; set; }
        public IList<DataItem> DataItems { get; set; }
        public IList<DataParameter> Parameters { get; set; }
        public IDictionary<string, string> Guids { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public bool IsActive { get; set; }
        public bool IsPersonalized { get; set; }
        public bool ContainsDocuments { get; set; }
        public DateTime LastUpdate { get; set; }
        public string LastStatus { get; set; }
        public string LastError { get; set; }
        public DateTime? NextRunTime { get; set; }
        public string Crontab { get; set; }
        public bool IsRealtime { get; set; }
        public bool AllowClientCaching { get; set; }

        public string KpiId { get; set; }
        public string KpiType { get; set; }
        public string KpiStaticValue { get; set; }
        public bool UseKpiStaticValue { get; set; }

        public void UpdateAuthorizationPath()
        {
            // Example: 'hubs/1', 'dataconnection/2' and 'dataview/9' give
            // '/hubs/1/dataconnection/2/dataview/9'; the KPI id becomes the tag, null when the
            // view has none.
            this.AuthorizationPath = "/" + this.HubId + "/" + this.DataConnectionId + "/" + this.Id;
            this.AuthorizationTag = this.KpiId;
        }

        public string AuthorizationPath { get; set; }
        public string AuthorizationTag { get; set; }

        public string[] ChildAttachments { get; set; }

        [UniqueConstraint]
        public string UniqueId { get; set; }

        /// <summary>
        /// Characters that may wrap a placeholder in command text; none here, so the parameterized
        /// ApplyParameters removes no quotes unless an override lists some.
        /// </summary>
        protected virtual Char[] QueryQuoteChars
        {
            get
            {
                return new Char[0];
            }
        }

        /// <summary>
        /// KPI-bound views are unique per hub, connection, KPI and KPI type whatever their name;
        /// other views per hub, connection and name. Example: KpiId 'k1' and KpiType 'target' give
        /// 'kpi:hubs/1:dataconnection/2:k1:target'.
        /// </summary>
        public void UpdateConstraints()
        {
            if (this.KpiId != null)
            {
                this.UniqueId = "kpi:" + this.HubId + ":" + this.DataConnectionId + ":" + this.KpiId + ":" + this.KpiType;
                return;
            }

            this.UniqueId = this.HubId + ":" + this.DataConnectionId + ":" + this.Name;
        }

        /// <summary>
        /// When the view has a KPI and is set to use its static value, fills the item with that
        /// value, stamps it and marks it complete, returning true; otherwise leaves it untouched
        /// and returns false.
        /// </summary>
        protected Boolean TryAssignKpiDefault(DataItem dataitem)
        {
            if (this.KpiId != null && this.UseKpiStaticValue)
            {
                dataitem.Data = this.KpiStaticValue;
                dataitem.Modified = DateTime.UtcNow;
                dataitem.IsComplete = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Array form of the same rule; it returns true even for an empty array once the conditions
        /// hold.
        /// </summary>
        protected Boolean TryAssignKpiDefault(DataItem[] dataitems)
        {
            if (this.KpiId != null && this.UseKpiStaticValue)
            {
                foreach(var item in dataitems) {
                    item.Data = this.KpiStaticValue;
                    item.Modified = DateTime.UtcNow;
                    item.IsComplete = true;
                }
                return true;
            }

            return false;
        }

        public Object GetData(DataConnection connection)
        {
            // A token that never cancels, with -1 for rows and timeout; the timeout of -1 makes
            // the wait unbounded.
            return this.GetData(connection, new CancellationToken(), -1, -1);
        }

        public Object GetData(DataConnection connection, CancellationToken token, Int32 maxRows, Int32 timeout)
        {
            return this.GetData(connection, token, maxRows, timeout, null, null);
        }

        /// <summary>
        /// Never throws: a failure, timeout or cancellation comes back as an exception message
        /// string, so callers must tell a string from real data.
        /// </summary>
        public Object GetData(DataConnection connection, CancellationToken token, Int32 maxRows, Int32 timeout,
            String userid, String username)
        {
            try
            {
                // Runs the fetch, then stamps each item with the requesting user when one is given
                // and the result is a DataItem array; other results are returned as they are.
                Func<object> task = () =>
                     {
                         var result = this.GetDataInternal(connection, maxRows, userid, username, timeout);

                         if (userid != null && result is DataItem[])
                         {
                             var resultItem = (DataItem[])result;
                             foreach (var item in resultItem)
                             {
                                 item.UserId = userid;
                             }
                         }

                         return result;
                     };

                Func<Task<Object>, Object> cont = x => x.Result;

                // BeginInvoke runs the delegate on a thread-pool thread, and FromAsync wraps that
                // call in a task.
                var t = Task<Object>.Factory.FromAsync(task.BeginInvoke, task.EndInvoke, null);
                // The continuation only unwraps the result; passing the token lets a cancellation
                // cancel it.
                var c = t.ContinueWith(cont, token, TaskContinuationOptions.AttachedToParent, TaskScheduler.Current);
                // Seconds become milliseconds, and any negative timeout is raised to -1, which
                // waits forever. Example: 30 gives 30000 ms; -1 gives -1000, raised to -1.
                if (c.Wait(Math.Max(-1, timeout * 1000), token) == false) throw new TimeoutException();
                return c.Result;
            }
            catch (Exception exception)
            {
                // A failure inside the fetch reaches here wrapped in an AggregateException, so the
                // returned text is that wrapper's message; a timeout returns the TimeoutException
                // message.
                return exception.Message;
            }
        }

        /// <summary>
        /// Overrides fetch the data; here the result is null, which GetData returns as is.
        /// </summary>
        protected virtual Object GetDataInternal(DataConnection connection, Int32 maxrows, String userid, String username, Int32 timeout)
        {
            return null;
        }

        public virtual void UpdateGuids()
        {
        }

        /// <summary>
        /// Replaces each {{ name }} or {{ func(args) }} placeholder with text. Plain values pass
        /// through escapeFunc, functions receive escapeFunc, and encodeFunc is applied to every
        /// substituted value; both default to returning their input. Unknown names and functions
        /// stay in the text. Example: a NUMBER parameter id with value 'x' turns 'WHERE id = {{ id
        /// }}' into 'WHERE id = 0'.
        /// </summary>
        protected String ApplyParameters(String original, Func<String, String> encodeFunc = null, Func<String, String> escapeFunc = null)
        {
            // Assigns the empty list to the view itself, so Parameters stays non-null afterwards.
            if (this.Parameters == null)
                this.Parameters = new DataParameter[0];

            if (encodeFunc == null)
                encodeFunc = (x) => x;

            if (escapeFunc == null)
                escapeFunc = (x) => x;

            // Keys are parameter names; ToDictionary throws on a duplicate or null name.
            var parameterMap = this.GetParameterMap(this.Parameters);

            // Exactly one space must sit inside each pair of braces, so '{{id}}' is not matched;
            // the lazy group ends at the first ' }}'.
            var r1 = new Regex(@"\{\{ (.+?) \}\}");
            // Matches a whole placeholder body of the form name(args), e.g. 'ExpandList(ids)'
            // gives 'ExpandList' and 'ids'.
            var r2 = new Regex(@"^(\w+)\((.*?)\)$");

            var sb = new StringBuilder();
            var lastIndex = 0;

            String value, functionalValue;

            var matches = r1.Matches(original);
            foreach (Match match in matches)
            {
                functionalValue = null;

                value = match.Groups[1].Value;
                var m = r2.Match(value);
                if (m.Success)
                {
                    functionalValue = this.EvaluateParamFunc(
                        m.Groups[1].Value,
                        m.Groups[2].Value,
                        parameterMap,
                        escapeFunc);
                }
                else if (parameterMap.ContainsKey(value))
                {
                    // With the default escapeFunc, a parameter of another type whose Value is null
                    // gives null here, and the placeholder is kept.
                    functionalValue = escapeFunc(parameterMap[value].Value);
                }

                if (functionalValue != null)
                {
                    // lastIndex moves only on a replacement, so kept placeholders are copied later
                    // as part of the next gap or the tail.
                    sb.Append(original.Substring(lastIndex, match.Index - lastIndex));
                    sb.Append(encodeFunc(functionalValue));
                    lastIndex = match.Index + match.Length;
                }
            }

            // Appends the tail after the last replacement, or the whole text if nothing was
            // replaced.
            sb.Append(original.Substring(lastIndex));

            return sb.ToString();
        }

        /// <summary>
        /// Each placeholder becomes binding text plus a provider parameter of type T, numbered from
        /// 0 in order of appearance. The parameters come from the argument, not from
        /// this.Parameters. A quote character directly before and after a placeholder is removed,
        /// so a quoted literal becomes a bare binding.
        /// </summary>
        protected void ApplyParameters<T>(
            String commandText,
            IEnumerable<DataParameter> parameters,
            out String dbCommandText,
            out IEnumerable<T> dbParameters)
            where T : IDbDataParameter, new()
        {
            if (parameters == null)
                parameters = new DataParameter[0];

            var dbParameterList = new List<T>();
            var parameterMap = this.GetParameterMap(parameters);

            var r1 = new Regex(@"\{\{ (.+?) \}\}");
            var r2 = new Regex(@"^(\w+)\((.*?)\)$");
            var sb = new StringBuilder();
            var lastIndex = 0;
            // Passed by ref to the functions, so parameters they add take the next indexes and
            // none repeat.
            var paramIndex = 0;
            var quoteChars = this.QueryQuoteChars;

            String value, functionalValue;
            var matches = r1.Matches(commandText);
            foreach (Match match in matches)
            {
                functionalValue = null;

                value = match.Groups[1].Value;
                var m = r2.Match(value);
                if (m.Success)
                {
                    this.EvaluateParamFunc<T>(
                        m.Groups[1].Value,
                        m.Groups[2].Value,
                        parameterMap,
                        dbParameterList,
                        ref paramIndex,
                        out functionalValue);
                }
                else if (parameterMap.ContainsKey(value))
                {
                    var param = parameterMap[value];
                    // Every occurrence gets its own parameter, even when one name appears twice.
                    var dbparam = this.CreateDbParameter<T>(paramIndex, param.Type, param.Value);

                    dbParameterList.Add(dbparam);
                    // Overrides supply the binding text; the counter advances only after it is
                    // built.
                    functionalValue = this.CreateDbParameterBinding(paramIndex++);
                }

                if (functionalValue != null)
                {
                    var s = commandText.Substring(lastIndex, match.Index - lastIndex);
                    lastIndex = match.Index + match.Length;

                    // The last copied character must be a quote char and the character right after
                    // the placeholder the same one. Example: with quote char ' and binding text
                    // ':p0', name = '{{ n }}' becomes name = :p0.
                    if (s.Length > 0 && quoteChars.Contains(s[s.Length - 1]) && commandText.Length > lastIndex && commandText[lastIndex] == s[s.Length - 1])
                    {
                        sb.Append(s.Substring(0, s.Length - 1));
                        sb.Append(functionalValue);
                        // Skips the closing quote as well.
                        lastIndex++;
                    }
                    else
                    {
                        sb.Append(s);
                        sb.Append(functionalValue);
                    }
                }
            }

            // Rest of the text after the last replacement.
            sb.Append(commandText.Substring(lastIndex));

            dbCommandText = sb.ToString();
            dbParameters = dbParameterList;
        }

        /// <summary>
        /// DbType follows the same case-insensitive type names; any exception from setting it is
        /// swallowed, so the name and value are still set. The value becomes a DateTime or Double,
        /// falling back to now or 0.
        /// </summary>
        protected internal virtual T CreateDbParameter<T>(Int32 index, String type, String value)
          where T : IDbDataParameter, new()
        {
            T dbparam = new T();

            try
            {
                switch ((type ?? "").ToUpper())
                {
                    case "DATETIME":
                        dbparam.DbType = System.Data.DbType.DateTime;
                        break;

                    case "NUMBER":
                        dbparam.DbType = System.Data.DbType.Double;
                        break;

                    default:
                        dbparam.DbType = System.Data.DbType.String;
                        break;
                }
            }
            catch { }

            dbparam.ParameterName = this.CreateDbParameterName(index);
            dbparam.Value = this.GetNativeParameterValue(type, value);

            return dbparam;
        }

        /// <summary>
        /// Overrides give the provider's name for a parameter index; null here.
        /// </summary>
        protected internal virtual String CreateDbParameterName(Int32 index)
        {
            return null;
        }
 

        /// <summary>
        /// Text placed into the command for a parameter index; overrides supply it, null here.
        /// </summary>
        protected internal virtual String CreateDbParameterBinding(Int32 index)
        {
            return null;
        }

        /// <summary>
        /// Values are type-checked copies, so the view's own parameters are never changed; names
        /// are matched case-sensitively.
        /// </summary>
        private IDictionary<String, DataParameter> GetParameterMap(IEnumerable<DataParameter> parameters)
        {
            return parameters.ToDictionary(
                k => k.Name,
                v => this.GetTypeCheckedParameter(v));
        }

        /// <summary>
        /// An unparsable DATETIME becomes the current local time in the sortable 's' form, an
        /// unparsable NUMBER becomes '0'; other types keep their value, null included. Parsing
        /// follows the current culture.
        /// </summary>
        private DataParameter GetTypeCheckedParameter(DataParameter parameter)
        {
            var paramvalue = parameter.Value;

            switch ((parameter.Type ?? "").ToUpper())
            {
                case "DATETIME":
                    DateTime datetimevalue;
                    if (!DateTime.TryParse(paramvalue, out datetimevalue))
                    {
                        paramvalue = DateTime.Now.ToString("s");
                    }
                    break;

                case "NUMBER":
                    double numbervalue;
                    if (!Double.TryParse(paramvalue, out numbervalue))
                    {
                        paramvalue = "0";
                    }
                    break;
            }

            return new DataParameter()
            {
                Name = parameter.Name,
                Type = parameter.Type,
                Description = parameter.Description,
                Value = paramvalue,
            };
        }

        /// <summary>
        /// Same fallbacks as GetTypeCheckedParameter, but it yields typed objects: a DateTime, a
        /// Double, or the string unchanged for any other type.
        /// </summary>
        private object GetNativeParameterValue(String type, String value)
        {
            switch ((type ?? "").ToUpper())
            {
                case "DATETIME":
                    DateTime result;
                    return DateTime.TryParse(value, out result) ? result : (Object)DateTime.Now;

                case "NUMBER":
                    Double number;
                    return Double.TryParse(value, out number) ? number : (Object)0d;
            }

            return value;
        }

        /// <summary>
        /// Dispatches a placeholder function by name, case-insensitively, to DataViewUtil with the
        /// split arguments; an unknown name gives null, so the placeholder is kept.
        /// </summary>
        private String EvaluateParamFunc(
            String funcName,
            String funcParams,
            IDictionary<String, DataParameter> parameterMap,
            Func<String, String> escapeFunc)
        {
            var paramvalues = this.GetParameterList(funcParams);

            switch (funcName.ToUpper())
            {
                case "EXPANDLIST":
                    return DataViewUtil.ExpandList(
                        paramvalues,
                        parameterMap,
                        escapeFunc);
                case "ISEMPTY":
                    return DataViewUtil.IsEmpty(
                        paramvalues,
                        parameterMap,
                        escapeFunc);
                case "TODAY":
                    return DataViewUtil.Today(
                        paramvalues,
                        parameterMap,
                        escapeFunc);
                case "DATEADD":
                    return DataViewUtil.DateAdd(
                        paramvalues,
                        parameterMap,
                        escapeFunc);
                case "REPLACE":
                    return DataViewUtil.Replace(
                        paramvalues,
                        parameterMap,
                        escapeFunc);
            }

            return null;
        }

        /// <summary>
        /// Same dispatch for the parameterized path: each function gets this view so it can build
        /// parameters through the hooks, add them to dbParameters and advance paramIndex. An
        /// unknown name sets a null output and adds nothing.
        /// </summary>
        private void EvaluateParamFunc<T>(
            String funcName,
            String funcParams,
            IDictionary<String, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref Int32 paramIndex,
            out String parameterValue)
            where T : IDbDataParameter, new()
        {
            var paramvalues = this.GetParameterList(funcParams);

            switch (funcName.ToUpper())
            {
                case "EXPANDLIST":
                    DataViewUtil.ExpandList(
                        this,
                        paramvalues,
                        parameterMap,
                        dbParameters,
                        ref paramIndex,
                        out parameterValue);
                    return;

                case "ISEMPTY":
                    DataViewUtil.IsEmpty(
                        this,
                        paramvalues,
                        parameterMap,
                        dbParameters,
                        ref paramIndex,
                        out parameterValue);
                    return;

                case "TODAY":
                    DataViewUtil.Today(
                        this,
                        paramvalues,
                        parameterMap,
                        dbParameters,
                        ref paramIndex,
                        out parameterValue);
                    return;

                case "DATEADD":
                    DataViewUtil.DateAdd(
                        this,
                        paramvalues,
                        parameterMap,
                        dbParameters,
                        ref paramIndex,
                        out parameterValue);
                    return;

                case "REPLACE":
                    DataViewUtil.Replace(
                        this,
                        paramvalues,
                        parameterMap,
                        dbParameters,
                        ref paramIndex,
                        out parameterValue);
                    return;
            }

            parameterValue = null;
        }

        /// <summary>
        /// Splits function arguments at commas, taking a single- or double-quoted argument as one
        /// value without its quotes. Example: ids, 'a,b' gives 'ids' and 'a,b'. Unquoted arguments
        /// keep surrounding spaces, so 'a, b' gives 'a' and ' b'.
        /// </summary>
        private String[] GetParameterList(String parametersStr)
        {
            var r = new Regex(@"(?:\s*?(?<quote>['""])(.*?)\k<quote>\s*?,?)|(?:\s*?([^,]+)?\s*?,?)");
            var plist = new List<string>();

            var m = r.Matches(parametersStr);
            for (int i = 0; i < m.Count; i++)
            {
                // .NET numbers named groups after unnamed ones, so group 1 is quoted content,
                // group 2 an unquoted value and the quote group comes last; taking only the first
                // group that captured keeps the quote out. Empty matches capture nothing and add
                // nothing.
                for (int j = 0; j < m[i].Groups.Count; j++)
                {
                    if (j == 0) continue;
                    var c = 0;
                    for (; c < m[i].Groups[j].Captures.Count; c++)
                    {
                        plist.Add(m[i].Groups[j].Captures[c].Value);
                    }
                    if (c > 0) break;
                }
            }

            return plist.ToArray();
        }

        /// <summary>
        /// A data-free item for realtime use, carrying the view's Guid, DataType, Name as
        /// DocumentName and realtime flag, with a fresh UTC stamp.
        /// </summary>
        public DataItem GetRealtimeDataItem(DataConnection connection)
        {
            return new DataItem()
            {
                DataType = this.DataType,
                DocumentName = this.Name,
                Guid = this.Guid,
                Modified = DateTime.UtcNow,
                IsRealtime = this.IsRealtime,
            };
        }
    }
}
