// Stand-in for the host program's contract types (the bridge client): the CPU tests' factories,
// inputs, responses and results.
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using HP.Vision.Utils.Logging;

namespace Hp.Bridge.Client.BusinessLogic.CpuBL.Data
{
    public class CPUStressTestInput
    {
        public int coreCount { get; set; }
        public int stressSeconds { get; set; }
    }

    public class CPUSpeedTestInput
    {
        public int coreCount { get; set; }
    }

    /// <summary>
    /// What a CPU test's native answer said.
    /// </summary>
    public abstract class CPUTaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ReturnCode { get; set; }
        public string State { get; set; } = string.Empty;
        public int Progress { get; set; }
    }

    public class CPUStressTaskResult : CPUTaskResult
    {
    }

    public class CPUExtendedStressTaskResult : CPUTaskResult
    {
    }

    public class CPUSpeedTaskResult : CPUTaskResult
    {
    }
}

namespace Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics
{
    public interface ICPUStressTaskFactory
    {
        ICDXTask<CPUStressTestInput, CPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public interface ICPUExtendedStressTaskFactory
    {
        ICDXTask<CPUStressTestInput, CPUExtendedStressTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public interface ICPUSpeedTaskFactory
    {
        ICDXTask<CPUSpeedTestInput, CPUSpeedTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public class CPUStressTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, int coreCount, CPUStressTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent)
    {
        public int CoreCount { get; } = coreCount;
        public CPUStressTaskResult Result { get; } = result;
    }

    public class CPUExtendedStressTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, int coreCount, CPUExtendedStressTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent)
    {
        public int CoreCount { get; } = coreCount;
        public CPUExtendedStressTaskResult Result { get; } = result;
    }

    public class CPUSpeedTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, int coreCount, CPUSpeedTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent)
    {
        public int CoreCount { get; } = coreCount;
        public CPUSpeedTaskResult Result { get; } = result;
    }
}
