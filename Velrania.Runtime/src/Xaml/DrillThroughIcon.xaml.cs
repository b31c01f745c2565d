using System.Windows.Controls;

namespace Velrania.Runtime.Xaml
{
    /// <summary>
    /// The drill-through mark of a drillable element, on light panels.
    /// </summary>
    public partial class DrillThroughIcon : UserControl
    {
        public DrillThroughIcon()
        {
            InitializeComponent();
        }
    }
}
