/*
 * Describes a stored binary asset, such as an image or map, whose zip entries are listed in Infos.
 * An asset belongs to a hub and optionally to a container. Two kinds of derived strings depend on
 * those fields: UpdateConstraints builds the unique-constraint key, and UpdateAuthorizationPath
 * builds the authorization path and tag. Neither follows later edits on its own. Both must be
 * called again after AssetType, HubId, ContainerId, Name or Id change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrania.Server.Core.Interfaces;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Assets
{
    /// <summary>
    /// An asset is a generic object for storing binary content
    /// like images. Multiple assets can specify the same ContainerId
    /// for grouping purposes.
    /// </summary>
    public class Asset : ICombinedConstraints, ISecurableEntity
    {
        //RAVEN:Id
        public string Id { get; set; }


        /// <summary>The friendly name of the asset</summary>
        public string Name { get; set; }

        /// <summary>Optional. The description of the asset</summary>
        public string Description { get; set; }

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

        /// <summary>
        /// The assets are zip archives containing multiple files. This list stores
        /// the individual filenames that are inside this zip file. This is used for
        /// validation purposes.
        /// </summary>
        [Obsolete()] 
        public List<string> Items { get; set; }

        /// <summary>
        /// This lists information about items inside the zip file that are
        /// stored in the 'Items' list. A filename can be used to lookup a
        /// file from the zip archive.
        /// </summary>
        public List<AssetInfo> Infos { get; set; }

        public long Size { get; set; }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        //RAVEN:Constraint
        [UniqueConstraint]
        public string UniqueId { get; set; }
        /// <summary>
        /// For AssetType 'image', HubId 'hubs/1', no container and Name 'logo.png', the key is
        /// 'image:hubs/1::logo.png'. A null ContainerId becomes an empty segment. So one name may
        /// be reused in different containers of a hub, but not twice in the same one.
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


        public Asset()
        {
            Id = "asset/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
            // Both lists start empty, including the obsolete Items, so callers can add entries
            // without null checks.
            Items = new List<string>();
            Infos = new List<AssetInfo>();
        }


        //RAVEN:Authorization
        public void UpdateAuthorizationPath()
        {
            // With HubId 'hubs/1' and Id 'asset/7', the path is '/hubs/1/asset/7'. For an image
            // outside any container the tag is 'hubs/1:image:', since a null ContainerId
            // concatenates as empty text.
            AuthorizationPath = "/"
                              + HubId
                              + '/' + Id;

            AuthorizationTag = HubId + ":" + AssetType + ":" + ContainerId;
        }


        public string AuthorizationPath { get; set; }
        public string AuthorizationTag { get; set; }
    }
}
