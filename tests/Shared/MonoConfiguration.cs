using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace Velrania.Tests
{
    // Mono's System.Web puts its web configuration system in place when HttpRuntime first loads
    // (HttpUtility and the store's HTTP queries load it); that reads the runner's exe config, not
    // the test assembly's, so HttpRuntime is loaded once here and the client configuration system
    // put back before any test reads its settings.
    public static class MonoConfiguration
    {
        static MonoConfiguration()
        {
            var configsystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var client = configsystem.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            configsystem.SetValue(null, client);
        }

        public static void KeepTestSettings()
        {
        }
    }
}
