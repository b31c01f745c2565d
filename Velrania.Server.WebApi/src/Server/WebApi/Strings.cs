/*
 * Holds the category name used by the manifest performance counter attributes.
 */

namespace Velrania.Server.WebApi
{
    public static class Strings
    {
        public const string PERF_COUNTER_GROUP = "Velrania Web Api";
    }
}
