/*
 * Collects a task's metadata, timing, outcome and diagnostic codes into a set of keyed strings. It
 * renders them as one "Key=Value" line per entry, the payload that EventWriter logs under event id
 * 135.
 */
using System.Globalization;
using System.Text;
using CDXCore.Interfaces;

namespace CDXCore.BaseClasses;

public class EventEntry135 : ITelemetryEvent
{
    /// <summary>
    /// Each key is added once with a fixed name, so Add never meets a duplicate; null values are
    /// stored and print as empty text.
    /// </summary>
    Dictionary<String, String> keyValuePairs = new Dictionary<String, String>();
    public EventEntry135(ITaskResponse task,
                         IAppMetaData appMetaData,
                         ISystemInformation systemInformation,
                         DiagnosticID diagnosticID,
                         String errorCode="",
                         String serviceCode="",
                         String vendorCode="",
                         String DUID="")
    {

        keyValuePairs.Add("Command", appMetaData.Command);
        keyValuePairs.Add("Application", appMetaData.Application);
        keyValuePairs.Add("Version", appMetaData.Version.ToString());
        keyValuePairs.Add("PackageVersion",appMetaData.PackageVersion);
        keyValuePairs.Add("SessionID", appMetaData.SessionID.ToString());
        keyValuePairs.Add("DUID", DUID);
        keyValuePairs.Add("TaskName", task.TaskMetaData.TaskName);
        keyValuePairs.Add("TaskVersion",task.TaskMetaData.TaskVersion.ToString());
        keyValuePairs.Add("TaskID", task.TaskMetaData.TaskGuid.ToString());
        // The "O" format gives an invariant round-trip ISO 8601 timestamp, so both times read the
        // same under any culture.
        keyValuePairs.Add("UniversalStartTime", task.StartTime.ToString("O", CultureInfo.InvariantCulture));
        keyValuePairs.Add("UniversalStopTime", task.EndTime.ToString("O", CultureInfo.InvariantCulture));
        // Stores the label from MapStatusIdToResult, not the raw enum value.
        keyValuePairs.Add("Result", MapStatusIdToResult(task.StatusId));
        keyValuePairs.Add("PassID", diagnosticID.PassID);
        keyValuePairs.Add("FailureID", diagnosticID.FailID);
        keyValuePairs.Add("ErrorCode", errorCode);
        keyValuePairs.Add("ServiceCode", serviceCode);
        keyValuePairs.Add("VendorCode", vendorCode);
        keyValuePairs.Add("ReturnCode", task.ResultCode.ToString());
    }

    /// <summary>
    /// Collapses the status into five labels; for example StatusId.Cancelled yields "Cancelled",
    /// and any status not listed, such as Undefined, yields "Unknown".
    /// </summary>
    private string MapStatusIdToResult(StatusId statusId)
    {
        switch (statusId)
        {
            case StatusId.NoIssuesDetected:
            case StatusId.IssueFixed:
            case StatusId.Success:
                return "Pass";

            case StatusId.IssueDetected:
            case StatusId.IssueNotFixed:
            case StatusId.Failure:
                return "Fail";

            case StatusId.DiagnosticNotRun:
                return "Warning";

            case StatusId.Cancelled:
                return "Cancelled";

            default:
                return "Unknown";
        }
    }

    public string GetPayload()
    {
        // AppendLine ends every pair, the last one included, with Environment.NewLine.
        StringBuilder sb = new StringBuilder();
        foreach ( var item in  keyValuePairs )
        {
            sb.AppendLine($"{item.Key}={item.Value}");
        }

        return sb.ToString();
    }
}
