/*
 * Stands in for ComponentArt's number format choices, as the project names them.
 */
namespace ComponentArt.Win.DataVisualization.Utils
{
    public enum NumberFormat
    {
        Default,
        NoAbbreviation,
        Dollar,
        DollarNoAbbreviation
    }
}
