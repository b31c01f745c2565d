/*
 * Dashboard layout choices with fixed numeric values, marked serializable.
 */
using System;

namespace Velrania.Rendering.Common
{
    [Serializable ]
    public enum Layout
    {
        Auto = 0,
        Master = 1,
        Phone = 2,

        // The names the viewer, service and rendering server read: a new request picks its layout by
        // orientation; thumbnails and the whole dashboard use the master layout.
        New = Auto,
        ScaleToFit = Master,
        dashboard = Master
    }
}
