using System.Windows.Controls;

namespace Velrania.Runtime.Xaml
{
    /// <summary>
    /// The drill-through mark of a drillable element, on dark (accent) panels.
    /// </summary>
    public partial class DrillThroughAccentIcon : UserControl
    {
        public DrillThroughAccentIcon()
        {
            InitializeComponent();
        }
    }
}
