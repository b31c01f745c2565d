/*
 * Stores rendered output as binary blobs in a SQL Server table, keyed by string, behind the Cache
 * base class's add, get, remove and purge operations. Every public method first makes sure the
 * table exists, then opens its own connection, runs one parameterized command and closes the
 * connection. The table name and connection string come from the Parameters collection, so each
 * instance can point at its own table. Expiry is applied at read time by comparing the Expiration
 * column with the local clock. Purge deletes expired rows, then deletes whole expiration groups
 * until the total stored size fits MaxSize.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;

namespace Velrania.Rendering.Common
{
    public class SqlServerCache : Cache
    {
        /// <summary>
        /// Used as the table name whenever the "table" parameter is missing or empty.
        /// </summary>
        const string DefaultTable = "ComponentArt$DashboardServer$Cache";
        /// <summary>
        /// This flag belongs to each instance. Once the instance has run the create script for its
        /// own table and connection string, it stays true, and later calls on that instance skip
        /// the existence check.
        /// </summary>
        bool cacheTableCreated = false;
        static readonly object cacheTableLock = new object();

        public SqlServerCache()
        {
        }

        private string ConnectionString { get { return Parameters["connectionstring"]; } }

        private string Table
        {
            get
            {
                var table = Parameters["table"];
                if (!String.IsNullOrEmpty(table)) return table;
                return DefaultTable;
            }
        }

        #region Interface

        /// <summary>
        /// Upserts in a single batch: it counts rows with the key, inserts when there are none, and
        /// otherwise overwrites the data, size and expiration. Created takes the database server's
        /// clock on insert only, so an update keeps the first insert's time, and that is the time
        /// GetDate reports. Size stores the byte length of data, the unit that PurgeToSize sums and
        /// compares against MaxSize.
        /// </summary>
        public override void Add(string key, byte[] data, DateTime expiration)
        {
            CreateCacheTable();

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                var commandText = new StringBuilder();
                commandText.Append("DECLARE @KeyCount int ");
                commandText.Append("BEGIN TRANSACTION; ");
                commandText.Append("SELECT @KeyCount = COUNT([Key]) FROM ");
                commandText.Append(Table);
                commandText.Append(" WITH (UPDLOCK, HOLDLOCK) WHERE [Key] = @Key; ");
                commandText.Append("IF @KeyCount = 0 ");
                commandText.Append("INSERT INTO ");
                commandText.Append(Table);
                commandText.Append(" ([Key], [Data], [Size], [Created], [Expiration]) VALUES (@Key, @Data, @Size, GETDATE(), @Expiration); ");
                commandText.Append("ELSE ");
                commandText.Append("UPDATE ");
                commandText.Append(Table);
                commandText.Append(" SET [Data] = @Data, [Size] = @Size, [Expiration] = @Expiration WHERE [Key] = @Key; ");
                commandText.Append("COMMIT TRANSACTION;");

                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.Parameters.Add("@Key", SqlDbType.NVarChar).Value = key;
                    command.Parameters.Add("@Data", SqlDbType.VarBinary).Value = data;
                    // A null data array throws here, before any command runs.
                    command.Parameters.Add("@Size", SqlDbType.Int).Value = (data).Length;
                    command.Parameters.Add("@Expiration", SqlDbType.DateTime).Value = expiration;

                    command.ExecuteNonQuery();
                }

                connection.Close();
            }
        }

        public override void Remove(string key)
        {
            CreateCacheTable();

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                var commandText = new StringBuilder();
                commandText.Append("DELETE FROM ");
                commandText.Append(Table);
                commandText.Append(" WHERE [Key] = @Key");

                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.Parameters.Add("@Key", SqlDbType.NVarChar).Value = key;

                    command.ExecuteNonQuery();
                }

                connection.Close();
            }
        }

        /// <summary>
        /// Returns the stored bytes, or null when no row matches, because ExecuteScalar yields null
        /// on an empty result. With allowStale false, only rows whose Expiration is at or after the
        /// local current time qualify. With allowStale true, an expired row that Purge has not yet
        /// deleted is still returned.
        /// </summary>
        public override byte[] Get(string key, bool allowStale)
        {
            CreateCacheTable();

            byte[] data = null;

            using (var connection = new SqlConnection(ConnectionString))
            {
                var commandText = new StringBuilder();
                commandText.Append("SELECT [Data] FROM ");
                commandText.Append(Table);
                commandText.Append(" WHERE [Key] = @Key");
                if (!allowStale)
                    commandText.Append(" AND [Expiration] >= @Expiration");
                connection.Open();
                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.Parameters.Add("@Key", SqlDbType.NVarChar).Value = key;
                    // The parameter is added only when the matching filter text was appended
                    // above, which keeps the SQL and the parameters in step.
                    if (!allowStale)
                        command.Parameters.Add("@Expiration", SqlDbType.DateTime).Value = DateTime.Now;

                    data = (byte[])command.ExecuteScalar();
                }
                connection.Close();
            }

            return data;
        }

        /// <summary>
        /// Reports the Created time whether or not the row has expired, or DateTime.MinValue when
        /// the key is absent. The type check also covers a null result.
        /// </summary>
        public override DateTime GetDate(string key)
        {
            CreateCacheTable();

            var dateTime = DateTime.MinValue;

            using (var connection = new SqlConnection(ConnectionString))
            {
                var commandText = new StringBuilder();
                commandText.Append("SELECT [Created] FROM ");
                commandText.Append(Table);
                commandText.Append(" WHERE [Key] = @Key");
                connection.Open();
                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.Parameters.Add("@Key", SqlDbType.NVarChar).Value = key;

                    var result = command.ExecuteScalar();
                    if (result is DateTime)
                        dateTime = (DateTime)result;
                }
                connection.Close();
            }

            return dateTime;
        }


        /// <summary>
        /// True only for an unexpired row, so an expired row still in the table counts as missing
        /// here even though Get with allowStale would return it.
        /// </summary>
        public override bool ContainsKey(string key)
        {
            CreateCacheTable();

            int recordCount = 0;

            using (var connection = new SqlConnection(ConnectionString))
            {
                var commandText = new StringBuilder();
                commandText.Append("SELECT COUNT([Key]) FROM ");
                commandText.Append(Table);
                commandText.Append(" WHERE [Key] = @Key AND [Expiration] >= @Expiration");
                connection.Open();
                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.Parameters.Add("@Key", SqlDbType.NVarChar).Value = key;
                    command.Parameters.Add("@Expiration", SqlDbType.DateTime).Value = DateTime.Now;

                    recordCount = (int)command.ExecuteScalar();
                }
                connection.Close();
            }

            return recordCount == 0 ? false : true;
        }

        /// <summary>
        /// Deletes expired rows first, then trims by size on the same open connection, so the size
        /// pass only sees rows that survived expiry.
        /// </summary>
        public override void Purge()
        {
            CreateCacheTable();

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                PurgeExpired(connection);

                // MaxSize is treated as megabytes, so 50 gives 52,428,800 bytes, comparable with
                // the byte counts in Size. Zero or a negative value skips the size pass entirely.
                long maxSize = MaxSize * 1024 * 1024;
                if (maxSize > 0) PurgeToSize(connection, maxSize);

                connection.Close();
            }
        }

        /// <summary>
        /// Deletes every row, expired or not.
        /// </summary>
        public override void PurgeAll()
        {
            CreateCacheTable();

            using (var connection = new SqlConnection(ConnectionString))
            {
                var commandText = new StringBuilder();
                commandText.Append("DELETE FROM ");
                commandText.Append(Table);
                connection.Open();
                using (var command = new SqlCommand(commandText.ToString(), connection))
                {
                    command.ExecuteNonQuery();
                }
                connection.Close();
            }
        }

        /// <summary>
        /// The cutoff is one minute before now, so rows that expired less than a minute ago survive
        /// this pass. Get without allowStale and ContainsKey already treat those rows as absent.
        /// </summary>
        private void PurgeExpired(SqlConnection conn)
        {
            var commandText = new StringBuilder();
            commandText.Append("DELETE FROM ");
            commandText.Append(Table);
            commandText.Append(" WHERE [Expiration] < @Expiration");

            using (var command = new SqlCommand(commandText.ToString(), conn))
            {
                command.Parameters.Add("@Expiration", SqlDbType.DateTime).Value = DateTime.Now.AddMinutes(-1);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Evicts whole groups of rows that share an Expiration value, earliest expiration first,
        /// until the total is at or below maxSize. The groups are read into a list sorted by
        /// descending expiration, and the loop walks that list from its end. Example: groups at
        /// 10:00 with 4 MB, 11:00 with 3 MB and 12:00 with 5 MB total 12 MB against an 8 MB limit.
        /// The 10:00 group is deleted, leaving 8 MB, and the loop stops. A group is deleted as a
        /// unit, so more can be removed than strictly needed.
        /// </summary>
        private void PurgeToSize(SqlConnection conn, long maxSize)
        {
            var commandText = new StringBuilder();
            commandText.Append("SELECT [Expiration], SUM([Size]) AS [Size] FROM ");
            commandText.Append(Table);
            commandText.Append(" GROUP BY [Expiration] ORDER BY [Expiration] DESC");

            long cacheSize = 0;
            var cacheSets = new List<CacheSet>();

            using (var command = new SqlCommand(commandText.ToString(), conn))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var cacheSet = new CacheSet();
                        cacheSet.Key = reader.GetDateTime(0);
                        cacheSet.Size = reader.GetInt32(1);
                        cacheSets.Add(cacheSet);
                        cacheSize += cacheSet.Size;
                    }
                    // The reader is closed before the loop below issues DELETE commands on the
                    // same connection, which by default allows no other command while a reader is
                    // open.
                    command.Cancel();
                    reader.Close();
                }
            }

            var i = cacheSets.Count;
            // The post-decrement tests the old value, so the body sees indexes Count-1 down to 0,
            // and an empty table skips the loop.
            while (i-- > 0 && cacheSize > maxSize)
            {
                commandText = new StringBuilder();
                commandText.Append("DELETE FROM ");
                commandText.Append(Table);
                commandText.Append(" WHERE [Expiration] = @Expiration");

                using (var command = new SqlCommand(commandText.ToString(), conn))
                {
                    var cacheSet = cacheSets[i];
                    command.Parameters.Add("@Expiration", SqlDbType.DateTime).Value = cacheSet.Key;
                    command.ExecuteNonQuery();
                    cacheSize -= cacheSet.Size;
                }
            }
        }        

        /// <summary>
        /// Sums Size over all rows, including expired rows not yet purged. SUM over an empty table
        /// returns NULL, which leaves size at 0.
        /// </summary>
        public override long GetSize()
        {
            CreateCacheTable();

            long size = 0;

            using (var connection = new SqlConnection(ConnectionString))
            {
                var commandText = new StringBuilder();
                commandText.Append("SELECT SUM([Size]) FROM ");
                commandText.Append(Table);
                connection.Open();
                using (var command = new SqlCommand(commandText.ToString(), connection))
                {                                        
                    var result = command.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                        size = Convert.ToInt64(result);
                }
                connection.Close();
            }

            return size;
        }
        #endregion

        /// <summary>
        /// Holds one row of the grouped query: Key is the shared Expiration value and Size is that
        /// group's total in bytes.
        /// </summary>
        struct CacheSet
        {
            public DateTime Key;
            public int Size;
        }

        #region Table Management

        /// <summary>
        /// Uses double-checked locking. The unlocked check keeps the common path free of the lock,
        /// and the second check stops a thread that waited on the lock from running the script
        /// again. The flag is set only after the command succeeds, so an exception leaves it false
        /// and the next call retries. The script creates the table and its indexes only when no
        /// user table of that name exists.
        /// </summary>
        private void CreateCacheTable()
        {
            if (cacheTableCreated) return;

            lock (cacheTableLock)
            {
                if (cacheTableCreated) return;

                using (var connection = new SqlConnection(ConnectionString))
                {
                    var commandText = String.Format(@"IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[{0}]') AND type in (N'U'))
                                BEGIN
	                                CREATE TABLE [{0}] (
		                                [Key] [nchar](80) NOT NULL,
		                                [Data] [varbinary](max) NOT NULL,
		                                [Size] [int] NOT NULL,
		                                [Created] [datetime] NOT NULL,
		                                [Expiration] [datetime] NOT NULL,
		                                CONSTRAINT [PK_{0}] PRIMARY KEY ([Key]),
	                                );
	                                CREATE INDEX [IX_{0}_Size] ON [{0}] ([Size]);
	                                CREATE INDEX [IX_{0}_Created] ON [{0}] ([Created]);
	                                CREATE INDEX [IX_{0}_Expiration] ON [{0}] ([Expiration]);
                                END", Table);
                    connection.Open();
                    using (var command = new SqlCommand(commandText.ToString(), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }

                cacheTableCreated = true;
            }
        }

        #endregion
    }
}
