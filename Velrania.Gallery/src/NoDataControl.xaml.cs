/*
 * Builds the no-data placeholder, a grid holding the WhiteIcon panel and the WhiteLabel text, from
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Velrania.Gallery
{
    public sealed partial class NoDataControl
    {
        public NoDataControl()
        {
            InitializeComponent();
        }
    }
}
