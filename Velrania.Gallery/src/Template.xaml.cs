/*
 * Concrete element that takes all of its target-versus-value behaviour from TargetValueElement and
 * only loads its markup.
 */
namespace Velrania.Gallery
{
    using System.Windows.Controls;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    public sealed partial class Template:TargetValueElement
    {
        public Template()
        {
            InitializeComponent();
        }
       
    }
}
