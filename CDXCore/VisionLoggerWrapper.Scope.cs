using Microsoft.Extensions.Logging;

namespace CDXCore;

public partial class VisionLoggerWrapper
{
    /// <summary>
    /// The levels that Log forwards to the vendor logger; Trace and None are dropped.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel >= LogLevel.Debug && logLevel <= LogLevel.Critical;
    }

    /// <summary>
    /// The vendor logger has no scopes.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }
}
