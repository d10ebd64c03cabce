// Stand-in for the host program's contract types (the bridge client): the GPU stress and video
// memory tests' factories, input, responses and results.
using CDXCore;
using CDXCore.Interfaces;
using HP.Vision.Utils.Logging;

namespace Hp.Bridge.Client.BusinessLogic.VideoBL
{
    public class GPUStressTestInput
    {
        public int stressSeconds { get; set; }
        public bool displayWindow { get; set; }
        public string? graphicsName { get; set; }
    }

    /// <summary>
    /// What a video test's native answer said.
    /// </summary>
    public abstract class VideoTaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ReturnCode { get; set; }
        public string State { get; set; } = string.Empty;
        public int Progress { get; set; }
    }

    public class GPUStressTaskResult : VideoTaskResult
    {
        /// <summary>
        /// The native answer's gpuData, as JSON text.
        /// </summary>
        public string GpuData { get; set; } = string.Empty;
    }

    public class VideoMemoryTaskResult : VideoTaskResult
    {
        public string ReturnLogMessage { get; set; } = string.Empty;
        public VideoMemoryVideoData? VideoData { get; set; }
    }

    /// <summary>
    /// The adapter whose memory was tested, and what the test found.
    /// </summary>
    public class VideoMemoryVideoData
    {
        public string AdapterName { get; set; } = string.Empty;
        public string DUID { get; set; } = string.Empty;
        public long MemoryTestedMB { get; set; }
        public long Errors { get; set; }
    }
}

namespace Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics
{
    public interface IGPUStressTaskFactory
    {
        ICDXTask<GPUStressTestInput, GPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public interface IVideoMemoryTaskFactory
    {
        ICDXTask<object, DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse, ITaskMetaData> GetTask(ILogger logger);
    }

    public class GPUStressTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, GPUStressTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent, string issueDescription)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent, issueDescription)
    {
        public GPUStressTaskResult Result { get; } = result;
    }

    public class DecoupledVideoMemoryDiagnostic
    {
        public class VideoMemoryTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
            string resultDescription, VideoMemoryTaskResult result, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent, string issueDescription)
            : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent, issueDescription)
        {
            public VideoMemoryTaskResult Result { get; } = result;
        }
    }
}
