/*
 * Connection to a folder of spreadsheet files, whose path is kept in the shared Properties
 * dictionary.
 */
using System;
using System.IO;

using Velrania.Server.Core.Attributes;

using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core.Data.FileSystem
{
    [DataType("FileSystem")]
    public class Connection : DataConnection
    {
        /// <summary>
        /// Serialized only through Properties, not as a separate field.
        /// </summary>
        [JsonIgnore]
        public string Path
        {
            get
            {
                return Properties["Path"];
            }
            set
            {
                Properties["Path"] = value;
            }
        }

        /// <summary>
        /// Returns true when the folder's .xlsx files can be enumerated. Otherwise it returns the
        /// exception message, which also covers a missing Path entry.
        /// </summary>
        public override object Test()
        {
            try
            {
                Directory.EnumerateFiles(Path, "*.xlsx");
                return true;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
