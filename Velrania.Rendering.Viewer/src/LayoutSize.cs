/*
 * Holds the minimum, default, maximum and thumbnail sizes for a layout; SizeResolver reads its
 * bounds.
 */
using System.Windows;

namespace Velrania.Rendering.Viewer
{
    public class LayoutSize 
    {
        public Size Minimum { get; set; }
        public Size Default { get; set; }
        public Size Maximum { get; set; }
        public Size Thumbnail { get; set; }
    }
    
}
