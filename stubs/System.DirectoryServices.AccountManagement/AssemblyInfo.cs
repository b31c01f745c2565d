// Stand-in for System.DirectoryServices.AccountManagement: assembly identity of the framework assembly.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
