/*
 * Holds the category name used by the manifest performance counter attributes.
 */
using Velrania.Common;

namespace Velrania.Server.WebApi
{
    public static class Strings
    {
        public const string PERF_COUNTER_GROUP = "Velrania Web Api";
    }
}
