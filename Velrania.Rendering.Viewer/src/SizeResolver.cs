/*
 * Fits a requested size into a layout's minimum and maximum bounds, keeping its aspect ratio, then
 * raises the height to the application's minimum render height if needed.
 */
using System;
using System.Windows;

namespace Velrania.Rendering.Viewer
{
    public class SizeResolver
    {
        public static Size ResolveSizeNOTWORKING(Size requestedSize, LayoutSize ranges)
        {
            var size = requestedSize;
            if (size.Height > ranges.Maximum.Height || size.Width > ranges.Maximum.Width)
            {
                size.Height = ranges.Maximum.Height;
                size.Width = ranges.Maximum.Width;
            }
            else if (size.Height < ranges.Minimum.Height || size.Width < ranges.Minimum.Width)
            {
                size.Height = ranges.Minimum.Height;
                size.Width = ranges.Minimum.Width;
            }

            return size;
        }

        /// <summary>
        /// Scaling up to the minimum comes first and scaling down to the maximum second, so the
        /// maximum wins when both cannot hold. For example, a 100x100 request with a 200x100
        /// minimum becomes 200x200, then a 400x150 maximum scales it by 0.75 to 150x150, below the
        /// minimum width. Scaled sizes are rounded to whole units, and the final height clamp
        /// leaves the width alone, so it can change the aspect ratio.
        /// </summary>
        public static Size ResolveSize(Size requestedSize, LayoutSize layoutSize)
        {
            var size = requestedSize;

            // If the image is an aspect ratio that wouldn't make the min minsize, scale it up.
            var widthRatio = layoutSize.Minimum.Width / size.Width;
            var heightRatio = layoutSize.Minimum.Height / size.Height;
            var scaleFactor = Math.Max(widthRatio, heightRatio);
            if (scaleFactor > 1.0)
            {
                size = new Size((int)Math.Round(requestedSize.Width * scaleFactor), (int)Math.Round(requestedSize.Height * scaleFactor));
            }

            // If the image is an aspect ratio that would overflow the max box size, scale down.
            widthRatio = layoutSize.Maximum.Width / size.Width;
            heightRatio = layoutSize.Maximum.Height / size.Height;
            scaleFactor = Math.Min(widthRatio, heightRatio);
            if (scaleFactor < 1.0)
            {
                size = new Size((int)Math.Round(size.Width * scaleFactor), (int)Math.Round(size.Height * scaleFactor) );
            }

            if (size.Height < App.MinimumRenderHeight)
            {
                size.Height = App.MinimumRenderHeight;
            }

            return size;
        }
    } 
}
