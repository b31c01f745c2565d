/*
 * Runs a view's stored command text against an ODBC data source and returns the rows as one JSON
 * DataItem. GetDataInternal first lets TryAssignKpiDefault fill the item. Only when that returns
 * false does it copy the view's parameters, add the caller's username, and get the final query and
 * OdbcParameter list from ApplyParameters, which uses the name and binding overrides below. It
 * then executes the query through a reader. The result is stored in DataItems as well as returned,
 * and any exception comes back as its message string instead. ViewMapper lets AutoMapper build
 * this View from a DTO or from a generic DataView.
 */
using AutoMapper;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace Velrania.Server.Core.Data.Odbc
{
    [DataType("Odbc")]
    public class View : DataView
    {
        /// <summary>
        /// The value is held only in Properties under "CommandText"; the attribute keeps it from
        /// being serialized as a separate field.
        /// </summary>
        [Raven.Imports.Newtonsoft.Json.JsonIgnore]
        public string CommandText
        {
            get { return Properties["CommandText"]; }
            set { Properties["CommandText"] = value; }
        }

        /// <summary>
        /// Both single and double quotes are listed; a fresh array is returned on every read.
        /// </summary>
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
        /// Every parameter binds as a bare "?" whatever its index, because the ODBC provider
        /// matches markers by position rather than by name.
        /// </summary>
        protected internal override string CreateDbParameterBinding(int index)
        {
            return "?";
        }

        /// <summary>
        /// Returns either the DataItem array or, on failure, a string, so callers must check the
        /// type of the result.
        /// </summary>
        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                // setup base data object
                var dataitem = new DataItem 
                {
                    DataType = "Odbc",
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

                    // ApplyParameters fills both out values from CommandText and pcollection,
                    // which is a new list, so the view's own Parameters are never modified. The
                    // parameters are added to the command in the order it yields them, and that
                    // order has to match the "?" markers in query.
                    string query;
                    IEnumerable<OdbcParameter> odbcParameters;

                    // build the query, apply the parameters, and get a collection of OdbcParameter's
                    ApplyParameters(CommandText, pcollection, out query, out odbcParameters);

                    // setup flags and string holder
                    var isFixed = false;
                    string json;

                    // open the connection
                    using (var dc = new OdbcConnection(connection.Properties["ConnectionString"]))
                    {
                        // open
                        dc.Open();

                        // create the command
                        using (var cmd = new OdbcCommand(query, dc))
                        {
                            // A negative timeout is raised to 0, which ADO.NET treats as no limit;
                            // a negative value would make the setter throw.
                            cmd.CommandTimeout = Math.Max(0, timeout);

                            // add the parameters
                            foreach (var parameter in odbcParameters)
                                cmd.Parameters.Add(parameter);

                            // exec the reader
                            using (var reader = cmd.ExecuteReader())
                            {
                                // return data from the reader
                                json = KpiId == null ? DataUtil.SerializeToJson(reader, Name, out isFixed, 0, maxrows) : DataUtil.SerializeFirstColumnToJson(reader, out isFixed, 0, maxrows);
                            }
                        }
                    }

                    // If the serializer reports isFixed, the item is marked incomplete; otherwise
                    // it counts as complete.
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
                // Only the message survives; DataItems keeps whatever it held before the call.
                return ex.Message;
            }
        }
    }

    public class ViewMapper : Profile
    {
        #region Overrides of Profile

        /// <summary>
        /// Maps both the DTO and the base DataView onto the ODBC View, then runs the base
        /// configuration.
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
