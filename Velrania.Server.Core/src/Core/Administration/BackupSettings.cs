/*
 * Holds backup configuration: a schedule string, an on/off switch and a target directory.
 */
namespace Velrania.Server.Core.Administration
{
    public class BackupSettings
    {
        public string Schedule { get; set; }
        public bool Enabled { get; set; }
        public string Directory { get; set; }
    }
}
