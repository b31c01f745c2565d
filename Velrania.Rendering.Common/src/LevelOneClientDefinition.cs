using System;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Level-1 client definition: smaller than 1024x600 are "mobile" class devices, while everything else is "desktop"
    /// </summary>
    [Serializable]
    public enum LevelOneClientDefinition
    {
        /// <summary>
        /// No larger than 720w by 480h pixels
        /// </summary>
        Mobile = 0,

        /// <summary>
        /// No smaller than 1280w by 720h pixels
        /// </summary>
        Desktop = 1
    }
}
