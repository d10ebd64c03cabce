// Stand-in for the host program's contract types (the bridge client), which the plug-ins
// implement and consume: the base of its task responses.
using CDXCore;
using CDXCore.Interfaces;

namespace Hp.Bridge.Client.BusinessLogic
{
    /// <summary>
    /// A task response as it is built: metadata, times, status, result code and description, and
    /// the host's scan code, retest end time, telemetry event and issue description.
    /// </summary>
    public abstract class BridgeTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId,
        int resultCode, string resultDescription, string scanCode = "", string retestEndTime = "",
        ITelemetryEvent? telemetryEvent = null, string issueDescription = "") : ITaskResponse
    {
        public ITaskMetaData TaskMetaData { get; } = taskMetaData;
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;
        public StatusId StatusId { get; } = statusId;
        public int ResultCode { get; } = resultCode;
        public string ResultDescription { get; } = resultDescription;
        public string ScanCode { get; } = scanCode;
        public string RetestEndTime { get; } = retestEndTime;
        public ITelemetryEvent? TelemetryEvent { get; } = telemetryEvent;
        public string IssueDescription { get; } = issueDescription;
    }
}
