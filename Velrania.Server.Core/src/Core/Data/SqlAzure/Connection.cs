/*
 * Holds an SQL Server connection string, tests it by opening a connection, and encrypts or
 * decrypts the whole string in place. Test reads ConnectionString directly, so it needs the
 * decrypted form.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.SqlAzure
{
    [DataType("SqlAzure")]
    public class Connection : DataConnection
    {
        [JsonIgnore]
        public string ConnectionString
        {
            get { return Properties["ConnectionString"]; }
            set { Properties["ConnectionString"] = value; }
        }

        /// <summary>
        /// Returns true once the connection opens, false if it isn't open afterwards, and the
        /// exception message when opening throws.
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
        /// The entire connection string, credentials included, is replaced by its encrypted form.
        /// Nothing happens when the lookup yields null.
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
