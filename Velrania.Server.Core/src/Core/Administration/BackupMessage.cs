/*
 * Holds one backup log line with its time and a severity string.
 */
using System;

namespace Velrania.Server.Core.Administration
{
    public class BackupMessage
    {
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }
        public string Severity { get; set; }
    }
}
