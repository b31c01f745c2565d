/*
 * Supplies a GenericTable whose contents come from a server-side data call driven by named query
 * parameters. Each constructor records the table id and GUID, then registers every parameter
 * listed under the "parameters" key of its default attributes. GetData, reached through
 * BeginTableCreation, turns the caller's parameter values into DataParameter objects and resolves
 * the authentication and data services from the application's container. It then fetches data for
 * the current XAML file and converts the first result from JSON through CSV into a table. The
 * table's attributes are rebuilt with the GUID, name and current parameter definitions before the
 * callback receives it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Velrania.Data;
using ComponentArt.Win.DataVisualization.Data;


using Autofac;

using Velrania.Rendering.Common;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Interfaces;
using System.Windows;
using Velrania.Server.Core.Util;

namespace Velrania.Rendering.Viewer
{
    class ParameterizedQuerySource : GenericTableSource
    {
        private string tableGuid;
        private GenericTable defaultTable;
        private IDictionary<string, object> defaultAttributes;

        public ParameterizedQuerySource(string id, string tableGuid, IDictionary<string, object> defaultAttributes)
        {
            TableName = id;
            this.tableGuid = tableGuid;
            this.defaultAttributes = defaultAttributes;
            if (defaultAttributes.ContainsKey("parameters"))
            {
                InitializeParameters(defaultAttributes["parameters"] as IDictionary<string, object>);
            }
        }

        /// <summary>
        /// defaultTable.Attributes must be a Dictionary&lt;string, object&gt; instance, since it is
        /// cast to that type, or the constructor throws InvalidCastException.
        /// </summary>
        public ParameterizedQuerySource(string id, string tableGuid, GenericTable defaultTable)
        {
            TableName = id;
            this.tableGuid = tableGuid;
            this.defaultTable = defaultTable;
            this.defaultAttributes = (Dictionary<string, object>)defaultTable.Attributes;

            if (((Dictionary<string, object>)defaultTable.Attributes).ContainsKey("parameters"))
            {
                InitializeParameters(((Dictionary<string, object>)defaultTable.Attributes)["parameters"] as IDictionary<string, object>);
            }
        }

        /// <summary>
        /// Each entry whose value is a dictionary registers one parameter under its key, with a
        /// kind taken from its type field and a null default. Entries of other types, and a null
        /// map, are ignored.
        /// </summary>
        private void InitializeParameters(IDictionary<string, object> parameters)
        {
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    IDictionary<string, object> param = parameters[key] as IDictionary<string, object>;
                    if (param != null)
                    {
                        AddParameter(key, GetParameterType((string)param["type"]), null);
                    }
                }
            }
        }

        /// <summary>
        /// Matching ignores case, so "Number" and "NUMBER" both give Numeric. Any other text falls
        /// back to String, and a null type throws on ToLower.
        /// </summary>
        private GenericTableParameterKind GetParameterType(string type)
        {
            switch (type.ToLower())
            {
                case "number":
                    return GenericTableParameterKind.Numeric;
                case "datetime":
                    return GenericTableParameterKind.DateTime;
            }

            return GenericTableParameterKind.String;
        }

        public override void BeginTableCreation(IDictionary<string, object> parameters, Action<GenericTable> callback)
        {
            // The callback is invoked synchronously inside GetData, before this method returns.
            GetData(parameters, callback);
        }

        public void GetData(IDictionary<string, object> parameters, Action<GenericTable> callback)
        {
            List<DataParameter> dparameters = null;

            if (parameters != null && parameters.Count > 0)
            {
                // Pairs each incoming key with the value GetParameterValue resolves for it, drops
                // pairs whose value is null, and formats the rest as strings. A null or empty map
                // leaves dparameters null.
                dparameters = (from k in parameters
                               select new { 
                                   Name = k.Key, 
                                   Value = GetParameterValue(k.Key, parameters)
                               }).Where(o => o.Value != null).Select(o => new DataParameter()
                                                            {
                                                                Name = o.Name,
                                                                Value = FormatValue(o.Value)
                                                            }
                    ).ToList();
            }

            App app = (App)Application.Current;

            // Get the container and resolve the required services.
            IContainer container = app.Container;
            // Services resolved from the scope last only until it is disposed, so the whole fetch
            // and the callback run inside it.
            using (var scope = container.BeginLifetimeScope())
            {
                string token = app.CurrentResponse.Idd.Token;
                var authenticationTokenService = scope.Resolve<IAuthenticationTokenService>();
                string userId = authenticationTokenService.ResolveUserId(token);

                // Get the data service to return the data.
                IDataService dataService = scope.Resolve<IDataService>();

                // The data service receives parameters keyed by this table's GUID. With no usable
                // values, an empty array is sent rather than null.
                Dictionary<string, DataParameter[]> parametersDict = new Dictionary<string, DataParameter[]>() {
                    {  tableGuid, dparameters != null ? dparameters.ToArray() : new DataParameter[0] }
                };

                object datasetObject = dataService.GetData(userId, app.CurrentResponse.Idd.XamlFile, parametersDict);

                // Starts as the empty table, so the callback still gets a value when the result is
                // not a Result array, the array is empty, or conversion fails.
                GenericTable returnTable = GenericTable.Empty;

                if (datasetObject is Velrania.Server.Indexes.DataItems.Result[])
                {
                    var itemResults = (Velrania.Server.Indexes.DataItems.Result[])datasetObject;
                    if (itemResults.Count() > 0)
                    {
                        // Only the first result is used, and any further results are ignored.
                        var itemResult = itemResults[0];
                        try
                        {
                            var table = DataUtil.DeserializeFromJson(itemResult.Data);
                            var csv = DataUtil.SerializeToCsv(table);

                            CsvToGenericTable gtCsv = new CsvToGenericTable();
                            gtCsv.Read(csv);
                            // returnTable is assigned before the attribute steps, so if a later
                            // step throws, the swallowed exception leaves the callback with the
                            // partly finished CSV table rather than the empty one.
                            returnTable = gtCsv;
                            returnTable.Id = TableName;
                            ((Dictionary<string, object>)returnTable.Attributes).Add("guid", tableGuid);
                            ((Dictionary<string, object>)returnTable.Attributes).Add("name", TableName);

                            var paramsDict = new Dictionary<string, object>();
                            // Parameter definitions are rebuilt from the registered parameters,
                            // with the kind name lowercased (Numeric becomes "numeric"), and they
                            // replace any existing parameters entry.
                            foreach (var parameter in Parameters)
                            {
                                var paramDict = new Dictionary<string, object>();
                                paramDict["name"] = parameter.Id;
                                paramDict["type"] = parameter.Kind.ToString().ToLower();
                                paramDict["default"] = parameter.DefaultValue;
                                paramsDict[parameter.Id] = paramDict;
                            }

                            ((Dictionary<string, object>)returnTable.Attributes)["parameters"] = paramsDict;


                        }
                        catch { }
                    }
                }

                // Reached whenever the data service call returns, because conversion errors are
                // swallowed above. An exception from resolving services or from GetData itself
                // propagates, and then the callback is never called.
                callback(returnTable);
            }
        }

        /// <summary>
        /// DateTime uses the sortable "s" pattern (date, a T, then time, with no offset), and
        /// double uses "R" so the text parses back to the same double. Other types use their own
        /// ToString.
        /// </summary>
        private string FormatValue(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("s");
            }
            if (value is double)
            {
                return ((double)value).ToString("R");
            }
            return value.ToString();
        }
    }
}
