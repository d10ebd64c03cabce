// Stand-in for the vendor's logging library (not served): the interfaces the project calls under
// both of their namespaces, and one console logger for a host to hand in.
namespace HP.Vision.Utils.Logging
{
    /// <summary>
    /// Severities from the least to the most severe.
    /// </summary>
    public enum LogSeverity
    {
        Trace,
        Info,
        Warn,
        DebugError,
        Error
    }

    /// <summary>
    /// The vendor logger: Normal, Warn and Error are Log at Info, Warn and Error severity.
    /// </summary>
    public interface ILogger
    {
        void Log(LogSeverity severity, int id, string message);

        void Normal(int id, string message, string source = "");

        void Warn(int id, string message, string source = "");

        void Error(int id, string message, string source = "");
    }

    /// <summary>
    /// Writes each entry as one line to standard error, so a host's own output stays apart.
    /// </summary>
    public class ConsoleLogger : IXVEVO.Vision.Utils.Logging.ILogger
    {
        public void Log(LogSeverity severity, int id, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{severity}] {id}: {message}");
        }

        public void Normal(int id, string message, string source = "") => Log(LogSeverity.Info, id, Prefix(source) + message);

        public void Warn(int id, string message, string source = "") => Log(LogSeverity.Warn, id, Prefix(source) + message);

        public void Error(int id, string message, string source = "") => Log(LogSeverity.Error, id, Prefix(source) + message);

        private static string Prefix(string source) => source == "" ? "" : source + ": ";
    }
}

namespace IXVEVO.Vision.Utils.Logging
{
    /// <summary>
    /// The same logger under its other name, so one object serves both.
    /// </summary>
    public interface ILogger : HP.Vision.Utils.Logging.ILogger
    {
    }
}
