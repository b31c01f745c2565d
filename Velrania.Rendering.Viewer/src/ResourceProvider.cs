/*
 * Gives read-only access to an in-memory map of assets, each a map from resource key to file
 * bytes. GetStream wraps the bytes in a stream. GetUri writes the bytes to a temporary file and
 * returns its path, remembering the file per asset and resource pair so that repeated calls reuse
 * it. Members that list, add, remove or serialize throw NotSupportedException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Velrania.Runtime;
using System.Windows;

namespace Velrania.Rendering.Viewer
{
    class ResourceProvider : IResourceProvider
    {
        private IDictionary<string, IDictionary<string, byte[]>> assets;
        /// <summary>
        /// Temporary file paths keyed by asset and resource key. Entries are kept after use and are
        /// checked for file existence before reuse.
        /// </summary>
        private IDictionary<KeyValuePair<string, string>, string> tempFiles = new Dictionary<KeyValuePair<string, string>, string>();

        public ResourceProvider(IDictionary<string, IDictionary<string, byte[]>> assets)
        {
            this.assets = assets;
        }

        #region IResourceProvider Members

        public IEnumerable<string> GetAssetKeys()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<string> GetResourceKeys(string assetKey)
        {
            throw new NotSupportedException();
        }

        public string GetAssetType(string assetKey)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null when either key is missing or writing the temporary file fails.
        /// </summary>
        public Uri GetUri(string assetKey, string resourceKey)
        {
            if (assets.ContainsKey(assetKey))
            {
                var subassets = assets[assetKey];
                if (subassets.ContainsKey(resourceKey))
                {
                    var cacheKey = new KeyValuePair<string, string>(assetKey, resourceKey);
                    string cached;
                    // A cached path whose file has since been deleted is ignored, and a new
                    // temporary file replaces the entry below.
                    if (tempFiles.TryGetValue(cacheKey, out cached) && File.Exists(cached))
                    {
                        return new Uri(cached);
                    }

                    // GetTempFileName creates an empty file with a unique name, which
                    // FileMode.Create then overwrites with the resource bytes.
                    string tempFile = Path.GetTempFileName();

                    try
                    {
                        using (Stream file = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                        {
                            var bytes = subassets[resourceKey];
                            file.Write(bytes, 0, bytes.Length);
                        }

                        tempFiles[cacheKey] = tempFile;
                        return new Uri(tempFile);
                    }
                    catch
                    {
                        // On failure the partly written file is removed, errors from the delete
                        // are ignored, and the method falls through to return null.
                        try { File.Delete(tempFile); } catch { }
                    }
                }
            }

            return null;
        }

        public Stream GetStream(string assetKey, string resourceKey)
        {
            if (assets.ContainsKey(assetKey))
            {
                var subassets = assets[assetKey];
                if (subassets.ContainsKey(resourceKey))
                {
                    // The stream wraps the stored array without copying it and is not writable, so
                    // callers cannot change the asset through it.
                    return new MemoryStream(subassets[resourceKey], false);
                }
            }

            return null;
        }

        public void AddAsset(string assetKey, string assetType)
        {
            throw new NotSupportedException();
        }

        public bool AddResource(string assetKey, string resourceKey, Stream resource)
        {
            throw new NotSupportedException();
        }

        public void AddResource(string assetKey, string resourceKey, string path)
        {
            throw new NotSupportedException();
        }

        public bool RemoveAsset(string assetKey)
        {
            throw new NotSupportedException();
        }

        public bool RemoveResource(string assetKey, string resourceKey)
        {
            throw new NotSupportedException();
        }

        public string Serialize()
        {
            throw new NotSupportedException();
        }

        public void Deserialize(string xml, string resourceFolderPath)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
