/*
 * Names one file inside an asset's zip archive together with its hash. It is marked Serializable
 * for binary serialization.
 */
using System;

namespace Velrania.Server.Core.Assets
{
    [Serializable]
    public class AssetInfo
    {
        /// <summary>
        /// The name of an item inside a zip archive.
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Hash representing an item on the zip archive 
        /// </summary>
        public string Hash { get; set; }
    }
}
