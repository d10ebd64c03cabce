// Stand-in for the Windows Event Log (System.Diagnostics.EventLog) on builds off Windows. Each log
// is a text file, <log>.log, in the folder named by CDX_EVENTLOG_DIR (a temp folder when unset);
// sources.txt there maps each source to its log, a line "source=log" each.
namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16
    }

    public class EventLog
    {
        private static readonly object _lock = new();

        /// <summary>
        /// The folder that holds the logs.
        /// </summary>
        private static string Folder
        {
            get
            {
                string? folder = Environment.GetEnvironmentVariable("CDX_EVENTLOG_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "CDXEventLog") : folder;
            }
        }

        public static bool SourceExists(string source)
        {
            lock (_lock)
            {
                return LogOf(source) != null;
            }
        }

        public static void CreateEventSource(string source, string logName)
        {
            lock (_lock)
            {
                if (LogOf(source) != null)
                {
                    throw new ArgumentException($"Source {source} already exists.");
                }
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "sources.txt"), $"{source}={logName}\n");
            }
        }

        /// <summary>
        /// An entry is a line of time, source, type and id, then the message, then a blank line.
        /// A source not yet created writes to the Application log, as Windows does.
        /// </summary>
        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Folder);
                string log = LogOf(source) ?? "Application";
                File.AppendAllText(Path.Combine(Folder, log + ".log"),
                    $"{DateTime.Now:O}\t{source}\t{type}\t{eventID}\n{message.TrimEnd('\r', '\n')}\n\n");
            }
        }

        private static string? LogOf(string source)
        {
            string sources = Path.Combine(Folder, "sources.txt");
            if (!File.Exists(sources))
            {
                return null;
            }
            return File.ReadAllLines(sources).Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2 && pair[0].Equals(source, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair[1]).FirstOrDefault();
        }
    }
}
