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
        Phone = 2
    }
}
