/*
 * Describes a named group of assets within a hub. It uses the same unique-key rule as Asset and
 * stores a NumberOfAssets count that nothing in this class updates. It carries no authorization
 * path of its own.
 */
using System;
using Velrania.Server.Core.Interfaces;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Assets
{
    /// <summary>
    /// An asset is a generic object for storing binary content
    /// like images. Multiple assets can specify the same ContainerId
    /// for grouping purposes.
    /// </summary>
    public class AssetContainer : ICombinedConstraints
    {
        //RAVEN:Id
        public string Id { get; set; }


        /// <summary>The friendly name of the asset</summary>
        public string Name { get; set; }

        /// <summary>
        /// The type of asset. The 'asset' is a generic object for binary content.
        /// Possible values are: 'image', 'map' and later also 'document'.
        /// </summary>
        public string AssetType { get; set; }

        /// <summary>
        /// Optional. A container for the asset. This could be a 'book' concept. Some assets like
        /// map layers need to be grouped together to make sense.
        /// </summary>
        public string ContainerId { get; set; }

        public string HubId { get; set; }

        public int NumberOfAssets { get; set; }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        //RAVEN:Constraint
        [UniqueConstraint]
        public string UniqueId { get; set; }
        /// <summary>
        /// The key has the same shape as the asset key. AssetType 'map', HubId 'hubs/1', no
        /// ContainerId and Name 'Europe' give 'map:hubs/1::Europe'. It is stale after any of these
        /// four fields change until this runs again.
        /// </summary>
        public void UpdateConstraints()
        {
            // This enforces an unique constraints so the developer won't add 2 images with the same
            // name inside the same hub.

            UniqueId = AssetType + ":" +
                       HubId + ":" +
                       (ContainerId != null ? ContainerId : "") + ":" +
                       Name;
        }


        public AssetContainer()
        {
            // Only the Id prefix and timestamps are set; NumberOfAssets starts at zero.
            Id = "assetcontainer/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
        }
    }
}
