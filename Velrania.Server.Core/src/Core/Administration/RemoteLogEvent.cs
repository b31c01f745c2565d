/*
 * Holds one log event as received, with an index, date, level, logger name, message and source.
 */
using System;

namespace Velrania.Server.Core.Administration
{
    public class RemoteLogEvent
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }
}
