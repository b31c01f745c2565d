/*
 * A pointer that can also produce new IPointer instances through CreateInstance.
 */
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface IPointerTemplate : IPointer
    {
        IPointer CreateInstance();
    }
}
