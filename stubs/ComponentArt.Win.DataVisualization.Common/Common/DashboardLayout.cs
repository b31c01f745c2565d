/*
 * Stands in for ComponentArt's dashboard layout (a renderer): the content control that holds a
 * dashboard's whole page. It draws nothing of its own.
 */
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Common
{
    public partial class DashboardLayout : ContentControl
    {
    }
}
