/*
 * Compile-time constants; callers embed their values, so editing them requires rebuilding those
 * callers.
 */
namespace Velrania.Server.Service
{
	public static class Strings
	{
        public const string PRODUCT_NAME				= "Velrania";
        public const string PERF_COUNTER_GROUP			= "Velrania Core Service";
	}
}
