/*
 * Holds the category name that every acquisition counter attribute passes as its group.
 */
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.DataService
{
    public static class Strings
    {
        public const string PERF_COUNTER_GROUP = "Velrania Data Acquisition Service";
    }
}
