// Stand-in for the host program's contract types (the bridge client): the NPU stress tests'
// factory, input, response and result.
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using IXVEVO.Vision.Utils.Logging;

namespace Hp.Bridge.Client.BusinessLogic.CpuBL.Data
{
    public class NPUStressTestInput
    {
        public int DurationInSeconds { get; set; }
        /// <summary>
        /// The folder of the NPU's native dependencies and models.
        /// </summary>
        public string DependencyPath { get; set; } = string.Empty;
    }

    public class NPUStressTaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ReturnCode { get; set; }
        public string State { get; set; } = string.Empty;
        public int Progress { get; set; }
    }
}

namespace Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics
{
    public interface INPUTaskFactory
    {
        ICDXTask<NPUStressTestInput, NPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public class NPUStressTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, NPUStressTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent, string issueDescription)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent, issueDescription)
    {
        public NPUStressTaskResult Result { get; } = result;
    }
}
