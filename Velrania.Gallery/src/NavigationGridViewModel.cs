/*
 * View model for a navigation grid; it adds one bindable accent brush to the shared gallery
 * view-model base.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.DataGrids;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;
using System;
using System.Windows.Media;

namespace Velrania.Gallery
{
    public class NavigationGridViewModel : GalleryElementViewModel
    {
        private Brush accentBrush;
        public Brush AccentBrush
        {
            get { return accentBrush; }

            set
            {
                // object.Equals means that reassigning the same brush instance, or null over null,
                // raises no AccentBrush change.
                if (!object.Equals(accentBrush, value))
                {
                    accentBrush = value;
                    OnPropertyChanged("AccentBrush");
                }
            }
        }
    }
}
