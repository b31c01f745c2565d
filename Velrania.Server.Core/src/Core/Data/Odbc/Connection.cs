/*
 * ODBC connection that treats its whole connection string as the secret. Encrypt and Decrypt
 * transform the string in place with CryptoUtil and skip it when it is absent, so a stored
 * connection holds the encrypted form. It must be decrypted before Test or any query tries to open
 * it. Test opens and closes a real database connection.
 */
using System;
using System.Data;
using System.Data.Odbc;

using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;

using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.Odbc
{
    [DataType("Odbc")]
    public class Connection : DataConnection
    {
        /// <summary>
        /// Stored only in Properties; reading it throws when there is no ConnectionString entry.
        /// </summary>
        [JsonIgnore]
        public string ConnectionString
        {
            get
            {
                return Properties["ConnectionString"];
            }
            set
            {
                Properties["ConnectionString"] = value;
            }
        }

        /// <summary>
        /// Returns true after a successful open, and the exception message when opening fails,
        /// including when the ConnectionString entry is missing. It returns false if Open completes
        /// without the state becoming Open.
        /// </summary>
        public override object Test()
        {
            try
            {
                using (var conn = new OdbcConnection(ConnectionString))
                {
                    conn.Open();

                    if (conn.State == ConnectionState.Open)
                    {
                        // The connection is closed explicitly before true is returned; the using
                        // block disposes it in every case.
                        conn.Close();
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

        public override void Encrypt(string key)
        {
            var password = Properties.GetPossiblyNullDictionaryValue("ConnectionString");
            if(password != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Encrypt(password, key);
            }
        }

        public override void Decrypt(string key)
        {
            var password = Properties.GetPossiblyNullDictionaryValue("ConnectionString");
            if(password != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Decrypt(password, key);
            }
        }
    }
}
