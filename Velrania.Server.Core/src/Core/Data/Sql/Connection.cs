/*
 * Wraps an SQL Server connection string. Test proves it by opening a connection, while Encrypt and
 * Decrypt swap the whole stored string between its plain and encrypted forms, so Test only works
 * on the plain form.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.Sql
{
    [DataType("Sql")]
    public class Connection : DataConnection
    {
        [JsonIgnore]
        public string ConnectionString
        {
            get { return Properties["ConnectionString"]; }
            set { Properties["ConnectionString"] = value; }
        }

        /// <summary>
        /// Yields true when the connection reaches the Open state, false if it doesn't, and the
        /// exception message if Open throws.
        /// </summary>
        public override object Test()
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return false;
        }

        /// <summary>
        /// The whole connection string is encrypted, not just its password part; a missing or null
        /// value is left alone.
        /// </summary>
        public override void Encrypt(string key)
        {
            var connectionString = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "ConnectionString");
            if (connectionString != null)
                Properties["ConnectionString"] = CryptoUtil.Encrypt(connectionString, key);
        }

        public override void Decrypt(string key)
        {
            var connectionString = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "ConnectionString");
            if (connectionString != null)
                Properties["ConnectionString"] = CryptoUtil.Decrypt(connectionString, key);
        }
    }
}
