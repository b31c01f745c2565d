/*
 * Static helpers for walking the WPF visual tree during rendering: finding a panel below an
 * element, deciding whether an element is shown, and stepping through wrapper elements one level
 * at a time toward the element that holds the content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Velrania.Rendering.Common
{
    public static class XamlRenderUtils
    {
        /// <summary>
        /// A direct child Panel ends the search. Otherwise the result comes from searching each
        /// child in turn, and a later child's result replaces an earlier one. The p passed in is
        /// returned when nothing is found.
        /// </summary>
        static public Panel GetFirstPanel(FrameworkElement fe, Panel p)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount((DependencyObject)fe);
            for (int i = 0; i < childrenCount; i++)
            {
                FrameworkElement childFE = VisualTreeHelper.GetChild((DependencyObject)fe, i) as FrameworkElement;
                if (childFE is Panel)
                {
                    p = (Panel)childFE;
                    break;
                }
                else if (childFE != null && VisualTreeHelper.GetChildrenCount(childFE) > 0)
                {
                    p = GetFirstPanel(childFE, p);
                }
            }
            return p;
        }

        /// <summary>
        /// Collapsed elements are excluded but Hidden ones are kept. The opacity test also excludes
        /// the -1 marker set by SetOpacityOnChildren.
        /// </summary>
        static public bool IsElementRenderable(FrameworkElement fe)
        {
            if (fe.IsEnabled &&
                fe.Opacity > 0 &&
                (fe.Visibility == Visibility.Visible ||
                 fe.Visibility == Visibility.Hidden))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false after replacing fe with its inner element, and true once fe should be
        /// rendered as it is, so callers repeat until true. Examples: MultiFormFactorContentControl
        /// leads to its current form factor, a content host to its first visual child, and a
        /// Viewbox to its Child.
        /// </summary>
        static public bool ResolveChildElement(ref FrameworkElement fe, InterDomainData idd)
        {
            bool isContentControl = ((fe is ContentControl) || (fe is ItemsControl));
            // If a data refresh forces us to come back here, do not resolve recursively to the logical child
            if (isContentControl && RenderableControl.TestIsRenderToWeb(fe, idd) != null)
            {
                return true;
            }

            DependencyObject child = null;

            if (fe is ComponentArt.Win.DataVisualization.Common.MultiFormFactorContentControl)
            {
                child = (fe as ComponentArt.Win.DataVisualization.Common.MultiFormFactorContentControl).CurrentFormFactor;
            }
                // ContentPresenter, ContentControl (usually they act as a layout control hosting a Grid or Border); 
                // ItemControl (Combinated together with data template to render)
            else if ((isContentControl || fe is ContentPresenter) && VisualTreeHelper.GetChildrenCount(fe) > 0)
            {
                child = VisualTreeHelper.GetChild(fe, 0);
            }
            else if (fe is Viewbox)
            {
                child = ((Viewbox)fe).Child;
            }

            // A child that is not a FrameworkElement ends the unwrapping at the current element.
            if (child != null && child is FrameworkElement)
            {
                fe = (FrameworkElement)child;
                return false;
            }

            return true;
        }

    }
}
