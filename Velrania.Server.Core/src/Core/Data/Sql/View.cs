/*
 * Executes a view's SQL command against SQL Server and turns the rows into one JSON DataItem. The
 * view's parameters, plus a username parameter when a user is given, are rewritten by
 * ApplyParameters into the SQL text and a set of SqlParameters named @p1, @p2 and so on. The
 * reader is serialized in full, or only its first column for KPI views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.Sql
{
    [DataType("Sql")]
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
        /// The placeholder in the SQL text is the same as the parameter name, so each placeholder
        /// binds to its SqlParameter.
        /// </summary>
        protected internal override string CreateDbParameterBinding(int index)
        {
            return CreateDbParameterName(index);
        }

        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                var overview = new DataItem { DataType = "Sql", DocumentName = Name, Guid = Guid };
                // A true result skips the database entirely and returns the item as first set up.
                if (!TryAssignKpiDefault(overview))
                {
                    var dataParameters = new List<DataParameter>();
                    if (Parameters != null)
                        dataParameters.AddRange(Parameters);
                    // The username parameter is appended after the view's parameters, but only
                    // when a username is supplied.
                    if (username != null)
                        dataParameters.Add(new DataParameter { Name = "username", Type = "String", Value = username });

                    string sqlCommandText;
                    IEnumerable<SqlParameter> parameters;
                    ApplyParameters(CommandText, dataParameters, out sqlCommandText, out parameters);

                    bool complete = false;
                    string json = null;
                    using (var connectionSql = new SqlConnection(connection.Properties["ConnectionString"]))
                    {
                        connectionSql.Open();

                        using (var command = new SqlCommand(sqlCommandText, connectionSql))
                        {
                            // A negative timeout becomes 0, which SqlCommand treats as waiting
                            // indefinitely.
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

                    overview.Data = json;
                    // IsComplete holds the negation of the flag the serializer reports.
                    overview.IsComplete = !complete;
                    overview.Modified = DateTime.UtcNow;
                }

                // The single item is wrapped in an array, stored in DataItems and returned; any
                // exception instead returns its message as a string.
                var items = new DataItem[] { overview };
                DataItems = items;
                return items;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
