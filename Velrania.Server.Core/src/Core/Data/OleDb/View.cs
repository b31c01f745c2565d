/*
 * Runs a view's command text against an OLE DB data source and packs the rows into a single JSON
 * DataItem. This follows the same flow as the ODBC view. If TryAssignKpiDefault cannot fill the
 * item, the view's parameters and the caller's username go through ApplyParameters, which returns
 * the final query and its OleDbParameter objects. The query then runs under the connection string
 * taken from the supplied connection. ViewMapper registers the AutoMapper maps that produce this
 * View.
 */
using AutoMapper;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace Velrania.Server.Core.Data.OleDb
{
    [DataType("OleDb")]
    public class View : DataView
    {
        /// <summary>
        /// Stored under "CommandText" in Properties, so the attribute stops a duplicate serialized
        /// copy.
        /// </summary>
        [Raven.Imports.Newtonsoft.Json.JsonIgnore]
        public string CommandText
        {
            get { return Properties["CommandText"]; }
            set { Properties["CommandText"] = value; }
        }

        [Raven.Imports.Newtonsoft.Json.JsonIgnore]
        protected override char[] QueryQuoteChars
        {
            get { return new char[] { '\'', '"' }; }
        }

        protected internal override string CreateDbParameterName(int index)
        {
            return string.Format("@p{0}", index + 1);
        }

        /// <summary>
        /// OLE DB commands use positional "?" markers, so the binding is the same for every index
        /// and only the parameter order counts.
        /// </summary>
        protected internal override string CreateDbParameterBinding(int index)
        {
            return "?";
        }

        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                // setup base data object
                var dataitem = new DataItem 
                {
                    DataType = "OleDb",
                    DocumentName = Name,
                    Guid = Guid
                };

                // return the result
                var datalist = new[] {dataitem};

                // attempt to apply the KpiDefault filters
                if (!TryAssignKpiDefault(datalist))
                {
                    // create parameters
                    var pcollection = new List<DataParameter>();

                    // copy parameters and add user parameters
                    if (Parameters != null)
                        pcollection.AddRange(Parameters);

                    // associate the username parameter with the username
                    if (username != null)
                        pcollection.Add(new DataParameter {Name = "username", Type = "String", Value = username});

                    // Both values come from ApplyParameters. The parameters it returns are added
                    // to the command in that order, which must match the "?" markers in query.
                    string query;
                    IEnumerable<OleDbParameter> oledbParameters;

                    // build the query, apply the parameters, and get a collection of OleDBParameter's
                    ApplyParameters(CommandText, pcollection, out query, out oledbParameters);

                    // setup flags and string holder
                    var isFixed = false;
                    string json;

                    // open the connection
                    using (var dc = new OleDbConnection(connection.Properties["ConnectionString"]))
                    {
                        // open
                        dc.Open();

                        // create the command
                        using (var cmd = new OleDbCommand(query, dc))
                        {
                            // Negative timeouts are clamped to 0, meaning no limit, instead of
                            // making the CommandTimeout setter throw.
                            cmd.CommandTimeout = Math.Max(0, timeout);

                            // add the parameters
                            foreach (var parameter in oledbParameters)
                                cmd.Parameters.Add(parameter);

                            // exec the reader
                            using (var reader = cmd.ExecuteReader())
                            {
                                // return data from the reader
                                json = KpiId == null ? DataUtil.SerializeToJson(reader, Name, out isFixed, 0, maxrows) : DataUtil.SerializeFirstColumnToJson(reader, out isFixed, 0, maxrows);
                            }
                        }
                    }

                    // IsComplete is the inverse of the serializer's isFixed flag. When KpiId is
                    // set, only the first column is serialized.
                    dataitem.Data = json;
                    dataitem.IsComplete = !isFixed;
                    dataitem.Modified = DateTime.UtcNow;
                }

                // return the data
                DataItems = datalist;

                return datalist;
            }
            catch (Exception ex)
            {
                // Failures return the message string rather than the array, and DataItems is not
                // updated.
                return ex.Message;
            }
        }
    }

    public class ViewMapper : Profile
    {
        #region Overrides of Profile

        /// <summary>
        /// Maps the DTO and the base DataView onto the OLE DB View before the base configuration
        /// runs.
        /// </summary>
        protected override void Configure()
        {
            CreateMap<DataViewDto, View>();
            CreateMap<DataView, View>();
            base.Configure();
        }

        #endregion
    }
}
