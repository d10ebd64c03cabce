/*
 * Adapts a Microsoft.Extensions.Logging logger onto the wrapped logger. Log formats each message
 * with the supplied formatter and forwards it with the numeric event ID only. The event name is
 * dropped, and the exception reaches the output only if the formatter includes it.
 */
using HP.Vision.Utils.Logging;
using Microsoft.Extensions.Logging;

namespace CDXCore;

public partial class VisionLoggerWrapper : ILogger<VisionLoggerWrapper>
{
    private HP.Vision.Utils.Logging.ILogger _logger;

    public VisionLoggerWrapper(HP.Vision.Utils.Logging.ILogger logger)
    {
        this._logger = logger;
    }

    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // None and Trace are dropped. Debug maps to Trace, Information to Info, Warning to Warn,
        // Error to DebugError and Critical to Error.
        switch (logLevel)
        {
            case Microsoft.Extensions.Logging.LogLevel.None:
                break;
            case Microsoft.Extensions.Logging.LogLevel.Trace:
                break;
            case Microsoft.Extensions.Logging.LogLevel.Debug:
                _logger.Log(LogSeverity.Trace, eventId.Id, formatter(state, exception));
                break;
            case Microsoft.Extensions.Logging.LogLevel.Information:
                _logger.Log(LogSeverity.Info, eventId.Id, formatter(state, exception));
                break;
            case Microsoft.Extensions.Logging.LogLevel.Warning:
                _logger.Log(LogSeverity.Warn, eventId.Id, formatter(state, exception));
                break;
            case Microsoft.Extensions.Logging.LogLevel.Error:
                _logger.Log(LogSeverity.DebugError, eventId.Id, formatter(state, exception));
                break;
            case Microsoft.Extensions.Logging.LogLevel.Critical:
                _logger.Log(LogSeverity.Error, eventId.Id, formatter(state, exception));
                break;
            default:
                break;
        }
    }

}
