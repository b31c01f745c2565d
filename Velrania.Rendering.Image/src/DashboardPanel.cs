/*
 * Draws a panel to a bitmap, encodes it with ExportToByteArray and adds the bytes to
 * idd.ImageData; the returned markup is empty, except on a partial load, when it holds the
 * replace-div script. Each render also records the panel's div id in partialLoadDivNames unless
 * the id marks it as static.
 */
namespace Velrania.Rendering.Image.Common
{
    using System.Windows;
    using Velrania.Rendering.Common;

    public class DashboardPanel : RenderableControl
    {
        static int count = 0;

        public override bool ContainsRenderChildren()
        {
            return false;
        }

        public override string RenderParts(RenderContext context)
        {
            string divId = context.DivId;
            string newDivId = (context.IsPartialLoad ? "repl_" : "") + divId;
            string result = RenderParts(context.Element, context.RootElement, context.ParentDiv, newDivId);
            string isPartialLoadScripts = "";

            // The test runs on the unprefixed id, so "static_x" is skipped on both a full and a
            // partial load; ToLower makes "Static_x" count as static too.
            if (!divId.ToLower().StartsWith("static_"))
            {
                partialLoadDivNames.Add(divId);
            }

            if (context.IsPartialLoad)
            {
                isPartialLoadScripts = ConstructReplaceDivScript(divId, newDivId);
            }

            return result + isPartialLoadScripts;
        }

        private string RenderParts(FrameworkElement fe, FrameworkElement root, FrameworkElement parentDiv, string id)
        {
            var panelFE = (ComponentArt.Win.DataVisualization.Common.DashboardPanel)fe;
            var imgSrc = RenderToBitmap(fe);

            panelFE.TransformToVisual(parentDiv).Transform(new Point(0, 0));

            var imageBytes = this.ExportToByteArray(imgSrc);
            idd.ImageData.Add(new DashboardImage(string.Empty, imageBytes));

            return "";
        }
    }
}
