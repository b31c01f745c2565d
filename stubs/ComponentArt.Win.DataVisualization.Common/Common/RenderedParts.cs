/*
 * Stands in for the parts of ComponentArt's common controls that the HTML5 renderers read after
 * layout: the magnifier switch of layouts and panels, a panel's title, subtitle and effective
 * palette, a node of a data hierarchy (an axis coordinate with its label), the tree list's item
 * elements, key path, item depths and its snapshot without the selection, and the tree list inside
 * a drop-down tree list. Like the controls they are a renderer's: no item elements are generated,
 * so none is found for an item, and items are shown flat, each at depth 0.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ComponentArt.Win.DataVisualization.Common
{
    public partial class DashboardLayout
    {
        public bool EnableMagnifier { get; set; }
    }

    public partial class DashboardPanel
    {
        public bool EnableMagnifier { get; set; }
        public object Title { get; set; }
        public object SubTitle { get; set; }

        /// <summary>
        /// The panel's own palette, or the default one.
        /// </summary>
        public Palette EffectivePalette
        {
            get { return Palette ?? Palette.Default; }
        }
    }

    /// <summary>
    /// A node of a data hierarchy, such as a coordinate of a chart's X axis, shown by its label.
    /// </summary>
    public class DataHierarchyNode
    {
        public object Label { get; set; }
    }

    /// <summary>
    /// What a tree list gives its renderers: a picture of its content with no item selected.
    /// </summary>
    public interface ITreeListRenderer
    {
        BitmapSource GetUnSelectedContentSnapshot(double scaling);
    }

    public partial class TreeList : ITreeListRenderer
    {
        public string ItemKeyPath { get; set; }

        public FrameworkElement GetElementForItem(object item)
        {
            return null;
        }

        public int GetHierarchyDepth(object item)
        {
            return 0;
        }

        /// <summary>
        /// The list drawn at the given scale; null while it has no size.
        /// </summary>
        BitmapSource ITreeListRenderer.GetUnSelectedContentSnapshot(double scaling)
        {
            int width = (int)Math.Ceiling(ActualWidth * scaling);
            int height = (int)Math.Ceiling(ActualHeight * scaling);
            if (width <= 0 || height <= 0)
                return null;
            var bitmap = new RenderTargetBitmap(width, height, 96 * scaling, 96 * scaling, PixelFormats.Pbgra32);
            bitmap.Render(this);
            return bitmap;
        }
    }

    public partial class DropDownTreeList
    {
        private readonly TreeList treeList = new TreeList();

        /// <summary>
        /// The tree list the drop-down opens.
        /// </summary>
        public TreeList GetTreeList()
        {
            return treeList;
        }
    }
}
