/*
 * Draws a layout container to a bitmap, encodes it with ExportToByteArray and appends the bytes to
 * idd.ImageData as a DashboardImage with an empty name. The returned markup is empty, except on a
 * partial load, when it holds the replace-div script.
 */
namespace Velrania.Rendering.Image.Common
{
    using System.Windows;
    using Velrania.Rendering.Common;

    public class DashboardLayout : RenderableControl
    {
        private string outputId;

        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string GetOutputId()
        {
            return outputId;
        }

        public override string RenderParts(RenderContext context)
        {
            string divId = context.DivId;
            // On a partial load the id gets a "repl_" prefix, so "d1" becomes "repl_d1"; otherwise
            // it stays "d1".
            string newDivId = (context.IsPartialLoad ? "repl_" : "") + divId;
            string result = RenderParts(context.Element, context.RootElement, context.ParentDiv, newDivId);
            string isPartialLoadScripts = "";

            if (context.IsPartialLoad)
            {
                isPartialLoadScripts = ConstructReplaceDivScript(divId, newDivId);
            }

            return result + isPartialLoadScripts;
        }

        private string RenderParts(FrameworkElement fe, FrameworkElement root, FrameworkElement parentDiv, string id)
        {
            // The cast throws InvalidCastException at run time if fe is not a layout.
            var panelFE = (ComponentArt.Win.DataVisualization.Common.DashboardLayout)fe;
            var imgSrc = RenderToBitmap(fe);

            panelFE.TransformToVisual(parentDiv).Transform(new Point(0, 0));

            var imageBytes = this.ExportToByteArray(imgSrc);
            idd.ImageData.Add(new DashboardImage(string.Empty, imageBytes));

            return "";
        }
    }
}
