/*
 * Tests and protects an OLE DB connection whose only setting is the connection string held in
 * Properties. Test opens a real connection. Encrypt and Decrypt overwrite the stored string in
 * place using CryptoUtil under the given key. ConnectionMapper lets AutoMapper build the
 * Connection from a DataConnectionDto.
 */
using System;
using AutoMapper;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Util;
using System.Data;
using System.Data.OleDb;

namespace Velrania.Server.Core.Data.OleDb
{
    [DataType("OleDb")]
    public class Connection : DataConnection
    {
        [Raven.Imports.Newtonsoft.Json.JsonIgnore]
        public string ConnectionString
        {
            get { return Properties["ConnectionString"]; }
            set { Properties["ConnectionString"] = value; }
        }

        /// <summary>
        /// Returns true once the connection reaches the Open state, false if Open returns without
        /// reaching it, and the exception message string if opening fails.
        /// </summary>
        public override object Test()
        {
            try
            {
                using (var cn = new OleDbConnection(ConnectionString))
                {
                    cn.Open();

                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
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
            // A missing or null string leaves Properties unchanged. Each call replaces the value
            // it read, so two Encrypt calls in a row wrap the string twice and need two matching
            // Decrypt calls with the same key.
            var conn = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "ConnectionString");

            if (conn != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Encrypt(conn, key);
            }
        }

        public override void Decrypt(string key)
        {
            // The same null guard applies here, so decrypting a connection without a string is a
            // no-op.
            var conn = HelperUtil.GetPossiblyNullDictionaryValue(Properties, "ConnectionString");

            if (conn != null)
            {
                Properties["ConnectionString"] = CryptoUtil.Decrypt(conn, key);
            }
        }
    }

    public class ConnectionMapper : Profile
    {
        #region Overrides of Profile

        protected override void Configure()
        {
            // Registers only the DTO map; the base configuration still runs afterwards.
            CreateMap<DataConnectionDto, Connection>();
            base.Configure();
        }

        #endregion
    }
}
