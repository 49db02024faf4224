using System.Diagnostics;

namespace ValtaBex.Util
{
    /// <summary>
    /// Writes the service's entries to the Application event log under one source.
    /// </summary>
    public static class CxEventLog
    {
        private const string Source = "ValtaBex";
        private static readonly object _lock = new object();

        public static void Log(string message, EventLogEntryType type)
        {
            // The launch thread, the timer and the registry monitors log from different threads.
            lock (_lock)
            {
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, "Application");
                }
                EventLog.WriteEntry(Source, message, type);
            }
        }
    }
}
