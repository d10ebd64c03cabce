/*
 * Writes one payload to the Windows Application log under the "HPDiagnostics" source with event id
 * 135. It registers the source on first use and reports failure as a result value rather than an
 * exception.
 */
using CDXCore.Interfaces;

namespace CDXCore.BaseClasses;

public class EventWriter : IEventWriter
{
#pragma warning disable CS1998
    public async Task<OverallResult> WriteEventAsync(string payload)
#pragma warning restore CS1998
    {
        // Any exception, such as lacking rights to create the source, becomes OverallResult.Fail.
        try
        {
            if (!System.Diagnostics.EventLog.SourceExists("HPDiagnostics"))
            {
                System.Diagnostics.EventLog.CreateEventSource("HPDiagnostics", "Application");
            }
            System.Diagnostics.EventLog.WriteEntry("HPDiagnostics", payload, System.Diagnostics.EventLogEntryType.Information, 135);
            return OverallResult.Successful;
        }
        catch
        {
            return OverallResult.Fail;
        }
    }

    public Task<OverallResult> WriteEventsAsync(IList<string> payloadList)
    {
        throw new NotSupportedException();
    }
}
