/*
 * Runs a view's SQL against a SQL Server database and returns the result as one JSON DataItem.
 * ApplyParameters rewrites the view's parameters, plus an optional username, into @p-numbered
 * SqlParameters. The command then runs with the given timeout, and the reader is serialized in
 * full, or first column only for KPI views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.SqlAzure
{
    [DataType("SqlAzure")]
    public class View : DataView
    {
        [JsonIgnore]
        public string CommandText
        {
            get { return Properties["CommandText"]; }
            set { Properties["CommandText"] = value; }
        }

        [JsonIgnore]
        protected override char[] QueryQuoteChars
        {
            get { return new[] { '\'' }; }
        }

        protected internal override string CreateDbParameterName(int index)
        {
            return string.Format("@p{0}", index + 1);
        }

        /// <summary>
        /// The placeholder written into the SQL text is the parameter name itself, so each binding
        /// matches its SqlParameter.
        /// </summary>
        protected internal override string CreateDbParameterBinding(int index)
        {
            return CreateDbParameterName(index);
        }

        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                var overview = new DataItem[] { new DataItem { DataType = "SqlAzure", DocumentName = Name, Guid = Guid } };
                // When this returns true, the query is skipped and the item is returned as set up
                // above.
                if (!TryAssignKpiDefault(overview))
                {
                    string sqlCommandText;
                    IEnumerable<SqlParameter> parameters;

                    var dataParameters = new List<DataParameter>();
                    if (Parameters != null)
                        dataParameters.AddRange(Parameters);
                    // A non-null username is added as a String parameter named username, after the
                    // view's own parameters.
                    if (username != null)
                        dataParameters.Add(new DataParameter { Name = "username", Type = "String", Value = username });

                    ApplyParameters(CommandText, dataParameters, out sqlCommandText, out parameters);

                    bool complete = false;
                    string json = null;
                    using (var connectionSql = new SqlConnection(connection.Properties["ConnectionString"]))
                    {
                        connectionSql.Open();

                        using (var command = new SqlCommand(sqlCommandText, connectionSql))
                        {
                            // Negative timeouts are clamped to 0, which SqlCommand treats as no
                            // time limit; for example, -5 becomes 0.
                            command.CommandTimeout = Math.Max(0, timeout);

                            foreach (var parameter in parameters)
                                command.Parameters.Add(parameter);

                            using (var reader = command.ExecuteReader())
                            {
                                json = KpiId == null ?
                                    reader.SerializeToJson(Name, out complete, 0, maxrows) :
                                    reader.SerializeFirstColumnToJson(out complete, 0, maxrows);
                            }
                        }
                    }

                    overview[0].Data = json;
                    // IsComplete stores the negation of the flag the serializer reports.
                    overview[0].IsComplete = !complete;
                    overview[0].Modified = DateTime.UtcNow;
                }

                DataItems = overview;
                return overview;
            }
            catch (Exception ex)
            {
                // Any failure comes back as the message string instead of an array.
                return ex.Message;
            }
        }
    }
}
