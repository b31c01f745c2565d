/*
 * Stands in for ComponentArt's target-value control contracts: whether higher values are good
 * (Standard) or bad (Reversed), and the marker interfaces of controls showing a value against a
 * target and against target ranges.
 */
namespace ComponentArt.Win.DataVisualization.Common
{
    public enum ValueOrientation
    {
        Standard,
        Reversed
    }

    public interface ITargetValueControl
    {
    }

    public interface ITargetValueRangeControl
    {
    }
}
