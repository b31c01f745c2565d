/*
 * How a gauge's range limits relate to its target: as factors of it (Multiplicative), as amounts
 * added to it (Additive), or as values in their own right (Absolute).
 */
namespace ComponentArt.Win.DataVisualization.Gauges
{
    public enum TargetValueRangeMappingMode
    {
        Absolute,
        Multiplicative,
        Additive
    }
}
