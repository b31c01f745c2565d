/*
 * The settings of the render under way, for renderers that read them outside their own idd field:
 * the inter-domain data of the hosting application, read fresh from Application.Current as
 * HostedApp does, so it is the request the viewer is rendering now.
 */
using System.Windows;
using Velrania.Rendering.Common;

namespace ComponentArt.Html5.DataVisualization
{
    public static class ApplicationSettings
    {
        public static InterDomainData CurrentSettings
        {
            get { return ((IHostedApp)Application.Current).Idd; }
        }
    }
}
