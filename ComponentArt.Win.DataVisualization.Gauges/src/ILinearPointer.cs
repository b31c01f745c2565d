/*
 * Pointer contract extended with a linear scale and an alignment across it.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface ILinearPointer : IPointer
    {
        LinearScale Scale { get; set; }
        LinearPointerAlignment Alignment { get; set; }
    }
}
