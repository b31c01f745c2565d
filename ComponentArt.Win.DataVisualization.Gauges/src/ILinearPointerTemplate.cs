/*
 * A linear pointer that stands for a kind of pointer: a gauge given one puts an instance made by
 * CreateInstance in its place.
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public interface ILinearPointerTemplate : ILinearPointer, IPointerTemplate
    {
    }
}
