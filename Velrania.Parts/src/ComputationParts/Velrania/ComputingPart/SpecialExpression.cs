/*
 * Shortcut expressions for the shared time values. Range and unit are outputs of the part named
 * "_GlobalTimeData_", while the context is an input point of the container named
 * "_GlobalTimeContext_". Each call returns a new expression.
 */
using Velrania.Parts;

namespace Velrania.ComputationParts.Velrania.ComputingPart
{
    public static class SpecialExpression
    {
        public static ValueExpression GlobalTimeRange()
        {
            return ValueExpression.FromOutputPoint("_GlobalTimeData_", "GlobalTimeRange");
        }

        public static ValueExpression GlobalTimeUnit()
        {
            return ValueExpression.FromOutputPoint("_GlobalTimeData_", "GlobalTimeUnit");
        }

        public static ValueExpression GlobalTimeContext()
        {
            return ValueExpression.FromInputPoint("_GlobalTimeContext_");
        }
    }
}
