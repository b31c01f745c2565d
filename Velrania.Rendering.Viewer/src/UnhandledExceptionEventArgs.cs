/*
 * Event data carrying an exception and whether a handler dealt with it.
 */
using System;

namespace Velrania.Rendering.Viewer
{
    public class UnhandledExceptionEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public Exception Exception { get; set; }
    }
}
