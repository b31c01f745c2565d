using System.Collections.Generic;
using System.IO;

namespace Velrania.Runtime
{
    /// <summary>
    /// A resource provider interface that acts as a virtual file system for all assets in a dashboard gallery.
    /// An asset is a binary swatch that is keyed on an asset key, a resource type, a resource key, and the resource's stream data, 
    /// where the key must be unique inside the type.
    /// </summary>
    public interface IResourceProvider
    {
        /// <summary>
        /// Adds the asset. This determines the location of the resource for all resources contained in this asset as well.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <param name="assetType">The type of the asset.</param>
        void AddAsset(string assetKey, string assetType);

        /// <summary>
        /// Adds the resource.
        /// </summary>
        /// <param name="assetKey">The key of the asset that this resource is related with.</param>
        /// <param name="resourceKey">The key of the resource to be added (globally unique).</param>
        /// <param name="resource">A stream reader with the resource content.</param>
        /// <returns>True if successfully added, or false otherwise.</returns>
        bool AddResource(string assetKey, string resourceKey, Stream resource);

        /// <summary>
        /// Adds the resource.
        /// </summary>
        /// <param name="assetKey">The key of the asset that this resource is related with.</param>
        /// <param name="resourceKey">The key of the resource to be added (globally unique).</param>
        /// <param name="path">An absolute path to the resource in a filesystem. If it is relative it will head to the directory set in this resource provider.</param>
        void AddResource(string assetKey, string resourceKey, string path);

        /// <summary>
        /// Gets the asset keys registered in this resource provider.
        /// </summary>
        /// <returns>The asset keys.</returns>
        IEnumerable<string> GetAssetKeys();

        /// <summary>
        /// Gets the resource keys for a specific asset.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <returns>A collection of resource keys.</returns>
        IEnumerable<string> GetResourceKeys(string assetKey);

        /// <summary>
        /// Gets the type of the asset.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        string GetAssetType(string assetKey);

        /// <summary>
        /// Gets the stream reader.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <param name="resourceKey">The resource key.</param>
        Stream GetStream(string assetKey, string resourceKey);

        /// <summary>
        /// Gets the URI of a resource.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <param name="resourceKey">The resource key.</param>
        /// <returns>The URI.</returns>
        /// <remarks>Some are temporary URIs that will be available only until this component gets disposed. At that time all
        /// temporary resources will be deleted and the URI will no longer be valid.</remarks>
        System.Uri GetUri(string assetKey, string resourceKey);

        /// <summary>
        /// Removes the asset with the given key and all it resources from this resource provider.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <returns>True if the asset was found and successfully removed, or false otherwise.</returns>
        /// <remarks>If found the resources will also be removed from the asset. However, it is the caller responsibility to ensure that the resources will not
        /// be used by other assets as well.</remarks>
        bool RemoveAsset(string assetKey);

        /// <summary>
        /// Removes the resource from a given asset.
        /// </summary>
        /// <param name="assetKey">The asset key.</param>
        /// <param name="resourceKey">The resource key.</param>
        /// <returns>True if the resource was found and successfully removed, or false otherwise.</returns>
        bool RemoveResource(string assetKey, string resourceKey);

        /// <summary>
        /// Serializes this instance to an XML string.
        /// </summary>
        string Serialize();

        /// <summary>
        /// Deserializes an instance from an XML string into this resource provider.
        /// </summary>
        /// <param name="xml">The XML string.</param>
        /// <param name="resourceFolderPath">For temporary resources content will be read from files in this folder.</param>
        void Deserialize(string xml, string resourceFolderPath);
    }
}
