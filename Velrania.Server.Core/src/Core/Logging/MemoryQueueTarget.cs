/*
 * NLog target, registered as MemoryQueue, that renders each event through its layout and keeps the
 * most recent lines in an in-memory queue that callers can read.
 */
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velrania.Server.Core.Logging
{
    [Target("MemoryQueue")]
    public sealed class MemoryQueueTarget : TargetWithLayout
    {
        [RequiredParameter]
        [DefaultValue(5000)]
        public int Capacity { get; set; }


        public Queue<string> Logs { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryQueueTarget" /> class.
        /// </summary>
        public MemoryQueueTarget()
        {
            Capacity = 5000;
            Logs = new Queue<string>(Capacity);
        }

        protected override void Write(LogEventInfo logEvent)
        {
            var logMessage = Layout.Render(logEvent);

            // Drops the oldest line when the queue is full, so it holds at most Capacity lines. If
            // Capacity is lowered later, each write removes one line and adds one, so the count
            // does not shrink.
            // Each write builds a new queue, so a caller enumerating the previous one is not affected.
            var logs = new Queue<string>(Logs);
            if (logs.Count >= Capacity) logs.Dequeue();
            logs.Enqueue(logMessage);
            Logs = logs;
        }
    }
}
