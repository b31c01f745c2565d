// Assembly identity of the core server. InitializationService and InstanceService report the
// version as (Major - 10000).Minor[.Build], so 10001.0.0 is reported as 1.0 (service 1.0.0).
using System.Reflection;

[assembly: AssemblyTitle("Velrania.Server.Service")]
[assembly: AssemblyProduct("Velrania Server")]
[assembly: AssemblyVersion("10001.0.0.0")]
[assembly: AssemblyFileVersion("10001.0.0.0")]
