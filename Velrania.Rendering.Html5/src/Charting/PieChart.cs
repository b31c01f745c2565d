/*
 * Renders a ComponentArt pie chart into a cached PNG with its child elements made transparent,
 * then places that image in a positioned div built by BuildDiv. The public RenderParts keeps the
 * render context so GetParentElement can return the chart element. It also forwards the
 * repl_-prefixed id in partial loads and appends the div-replacement script afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using ComponentArt.Win.DataVisualization.Charting;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Html5.Charting
{
    class PieChart : RenderableControl
    {
        /// <summary>
        /// Set by RenderParts and read by GetParentElement, so that method needs RenderParts to
        /// have run first.
        /// </summary>
        private RenderContext context;

        public override bool ContainsRenderChildren()
        {
			return true;
		}

        public override System.Windows.FrameworkElement GetParentElement()
		{
            return context.Element;
		}

        public override string RenderParts(RenderContext _context)
        {
            context = _context;

            string id = context.DivId;
            string replId = (context.IsPartialLoad ? "repl_" : "") + id;

			string returnValue = RenderParts(context.Element, context.RootElement, context.ParentDiv, replId);

            string replace = "";
            if (context.IsPartialLoad)
                replace = ConstructReplaceDivScript(id, replId);

            return returnValue + replace;
        }

        private string RenderParts(FrameworkElement fe, FrameworkElement root, FrameworkElement parentDiv, string id)
        {
            var cache = CacheFactory.GetCache();

            ComponentArt.Win.DataVisualization.Charting.PieChart pieChart = (ComponentArt.Win.DataVisualization.Charting.PieChart)fe;

            // Empty background puts UI Element in Hit Test Invisible mode.
            if (pieChart.Background == null)
            {
                pieChart.Background = new SolidColorBrush(Colors.Transparent);

                // required when hiding this value.
                pieChart.UpdateLayout();
            }

            // The children stay transparent only while the bitmap is rendered; they return to full
            // opacity once the position has been computed.
            SetOpacityOnChildren(pieChart, 0);
            
            var bitmapKey = Cache.CreateKey("pie_" + id + "_", ".png", idd.CreateCacheKey(false));
            idd.ImageData.Add(new DashboardImage(bitmapKey, ExportToByteArray(RenderToBitmap(fe))));

            try
            {
                var pt = pieChart.TransformToVisual(parentDiv).Transform(new Point(0, 0));
                SetOpacityOnChildren(pieChart, 1);
                return BuildDiv(id, cache.GetRequestPath(bitmapKey), Scale(pt), Scale(new Rect() { Width = pieChart.ActualWidth, Height = pieChart.ActualHeight }));
            }
            catch (Exception ex)
            {
                // If the chart cannot be transformed to the parent div, the exception message is
                // written into an HTML comment in place of the chart markup.
                SetOpacityOnChildren(pieChart, 1);
                return "<div><!-- " + id + ":" + ex.Message + " -->";
            }

        }
	}
}
