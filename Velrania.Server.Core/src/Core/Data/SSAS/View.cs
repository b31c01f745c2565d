/*
 * Runs a stored command text against an Analysis Services cube and returns the result as a single
 * JSON data item. GetDataInternal first lets the KPI default apply. Otherwise it gathers the
 * view's parameters plus an optional username parameter and has ApplyParameters rewrite the text
 * into bound parameters named by CreateDbParameterName and CreateDbParameterBinding. It then opens
 * a connection whose string GetConnectionString may personalise and serialises the reader. Any
 * failure returns the exception message instead of the DataItems array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

// ADOMD
using Microsoft.AnalysisServices.AdomdClient;

namespace Velrania.Server.Core.Data.SSAS
{
    [DataType("SSAS")]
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
            // Single and double quotes both count as quote characters in the query text, and each
            // read returns a fresh array.
            get { return new[] { '\'', '"' }; }
        }

        protected internal override string CreateDbParameterName(int index)
        {
            // Names are one-based: index 0 gives "p1" and index 2 gives "p3".
            return string.Format("p{0}", index + 1);
        }

        protected internal override string CreateDbParameterBinding(int index)
        {
            // The binding is the name with an @ prefix, so index 0 binds as "@p1".
            return string.Format("@{0}", CreateDbParameterName(index));
        }

        protected override object GetDataInternal(DataConnection connection, int maxrows, string userid, string username, int timeout)
        {
            try
            {
                string json = null;
                var item = new DataItem
                {
                    DataType = "SSAS",
                    DocumentName = Name,
                    Guid = Guid
                };

                // non-query data element types
                // given parameter dictionary (name-value pairs) we need to:
                // 1) convert json string paremetyers into actual json key to be used in IN queries
                // 2) create SQL command with parameters
                // 3) open database connection
                // 4) retrieve recordset
                // 5) serialize recordset as Json

                if (TryAssignKpiDefault(item) == false)
                {
                    // Copying into a new list means the username parameter added below never
                    // changes the view's own Parameters, and a null Parameters yields an empty
                    // list.
                    var pars = new List<DataParameter>();
                    if (Parameters != null) pars.AddRange(Parameters);

                    // add personalization parameter to parameter list
                    if (username != null)
                    {
                        // Added only when a username is supplied, as a String parameter named
                        // username that the command text can refer to.
                        pars.Add(new DataParameter
                        {
                            Name = "username",
                            Type = "String",
                            Value = username
                        });
                    }

                    // create parameters

                    string sql;
                    IEnumerable<AdomdParameter> parameters;
                    // Produces the rewritten command text and the ADOMD parameters that are
                    // attached to the command below.
                    ApplyParameters(CommandText, pars, out sql, out parameters);

                    var more = false;
                    // The username is passed so that a personalised connection can run as the
                    // requesting user.
                    var connectionString = GetConnectionString(connection, username);

                    using (var cnx = new AdomdConnection(connectionString))
                    {
                        cnx.Open();

                        using (var cmd = new AdomdCommand(sql, cnx))
                        {
                            // https://docs.microsoft.com/en-us/previous-versions/sql/sql-server-2012/ff712348(v%3Dsql.110)
                            cmd.CommandTimeout = Math.Max(0, timeout);

                            foreach (var par in parameters)
                                cmd.Parameters.Add(par);

                            using (var result = cmd.ExecuteReader())
                            {
                                string[] overrideColumnsContent = {"MEMBER_CAPTION", "MEMBER_UNIQUE_NAME"};
                                
                                // A view with a KpiId serialises only the first column; any other
                                // view serialises the whole reader under the view's name. Both
                                // read from row 0 up to maxrows, and the out value more feeds
                                // IsComplete below.
                                json = KpiId != null
                                    ? DataUtil.SerializeFirstColumnToJson(result, out more, 0, maxrows, overrideColumnsContent)
                                    : DataUtil.SerializeToJson(result, Name, out more, 0, maxrows, overrideColumnsContent);
                            }
                        }
                    }

                    item.Data = json;
                    // IsComplete is true only when the serializer set more to false.
                    item.IsComplete = more == false;
                    item.Modified = DateTime.UtcNow;
                }

                // This is also assigned when the KPI default applied, in which case the item holds
                // only what TryAssignKpiDefault set.
                DataItems = new[] { item };

                return DataItems;
            }
            catch (Exception ex)
            {
                // Because the assignment above is skipped on failure, DataItems keeps its previous
                // value.
                return ex.Message;
            }
        }

        /// <summary>
        /// Only connections flagged IsPersonalized are changed; all others return their stored
        /// string unchanged.
        /// </summary>
        private string GetConnectionString(DataConnection connection, string username)
        {
            var connectionString = connection.Properties["ConnectionString"];

            if (connection.IsPersonalized)
            {
                // Entries are trimmed before rejoining. For example, "Data Source=x;
                // EffectiveUserName={{ username }}" with user bob becomes "Data
                // Source=x;EffectiveUserName=bob".
                var parts = connectionString.Split(';');
                var entries = parts.Select(o => o.Trim()).ToList();
                // The match is case-insensitive and takes the first entry that starts with
                // EffectiveUserName.
                var entryIndex = entries.FindIndex(o => o.StartsWith("EffectiveUserName", StringComparison.OrdinalIgnoreCase));

                // Only the {{ username }} placeholder in that entry is replaced, so a fixed user
                // name there is kept. With no such entry, "EffectiveUserName=bob" is appended
                // instead.
                if (entryIndex != -1)
                    entries[entryIndex] = entries[entryIndex].Replace("{{ username }}", username);
                else
                    entries.Add(string.Format("EffectiveUserName={0}", username));

                connectionString = string.Join(";", entries);
            }

            return connectionString;
        }
    }
}
