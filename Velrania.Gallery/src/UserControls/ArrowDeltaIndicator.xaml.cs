/*
 * Loads the arrow delta indicator from its XAML, which declares a user control with no content of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Velrania.Gallery.UserControls
{
    public sealed partial class ArrowDeltaIndicator
    {
        public ArrowDeltaIndicator()
        {
            InitializeComponent();
        }
    }
}
