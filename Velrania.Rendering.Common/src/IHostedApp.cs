/*
 * Describes what the rendering code needs from its host application: the shared inter-domain data,
 * the hosted app, its window and HWND source, and a completion callback.
 */
using System.Windows;
using ComponentArt.Win.DataVisualization.Charting;
using Velrania.Runtime;
using System.Windows.Interop;
using Enyim.Caching.Memcached;

namespace Velrania.Rendering.Common
{
    public interface IHostedApp
    {
        InterDomainData Idd { get; }
        bool InServerMode { get; }
        HostedApp DsApp { get; }
        HwndSource MwSrc { get; }
        Window MainWindow { get; }

        void RenderComplete();
    }

}
