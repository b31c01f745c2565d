/*
 * Contract for a renderable dashboard: loading, applying a default view to a data context, and
 * holding its layout, identifier and last render time.
 */
using System;

using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization;
using System.Windows;

namespace Velrania.Rendering.Common
{
    public interface IRenderable
    {
        void ApplyDefaultView(object dataContext);
        void LoadDashboard();
        Layout Layout { get; set; }

        string Guid { get; set; }
        DateTime LastRender { get; set; }
    }
}
