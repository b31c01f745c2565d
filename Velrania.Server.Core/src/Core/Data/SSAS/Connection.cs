/*
 * Wraps an Analysis Services connection whose only setting is the connection string, kept in the
 * inherited Properties dictionary under the "ConnectionString" key. Test opens an ADOMD connection
 * with that string and reports the outcome. Encrypt and Decrypt rewrite the same entry in place
 * with a key the caller supplies.
 */
using System;
using System.Data;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Util;
using Microsoft.AnalysisServices.AdomdClient;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.SSAS
{
    [DataType("SSAS")]
    public class Connection : DataConnection
    {
        [JsonIgnore]
        public string ConnectionString
        {
            get { return Properties["ConnectionString"]; }
            set { Properties["ConnectionString"] = value; }
        }

        /// <summary>
        /// Returns true if Open leaves the connection open and the exception message if opening
        /// throws. It returns false only when Open returns without throwing yet the state is not
        /// Open, so callers must check the type of the result.
        /// </summary>
        public override object Test()
        {
            try
            {
                using (var cnx = new AdomdConnection(ConnectionString))
                {
                    cnx.Open();

                    if (cnx.State == ConnectionState.Open)
                    {
                        cnx.Close();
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
            // When the helper yields null, nothing is written back, so a connection with no string
            // does not gain an encrypted or decrypted null.
            var connectionString = HelperUtil.GetPossiblyNullDictionaryValue<string>(Properties, "ConnectionString");

            if (connectionString != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Encrypt(connectionString, key);
            }
        }

        public override void Decrypt(string key)
        {
            var connectionString = HelperUtil.GetPossiblyNullDictionaryValue<string>(Properties, "ConnectionString");

            if (connectionString != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Decrypt(connectionString, key);
            }
        }
    }
}
