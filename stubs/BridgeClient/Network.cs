// Stand-in for the host program's contract types (the bridge client): the NIC tests' factories,
// device information, inputs, responses and results.
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.NetworkBL;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using HP.Vision.Utils.Logging;

namespace Hp.Bridge.Client.BusinessLogic.NetworkBL
{
    public class NICWirelessTestInput
    {
        public string? AccessPointName { get; set; }
        public string? AccessPointPassword { get; set; }
        public string? TargetIPAddress { get; set; }
        public int PingTimeout { get; set; }
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int StressTestDuration { get; set; }
    }
}

namespace Hp.Bridge.Client.BusinessLogic.NetworkBL.Data
{
    /// <summary>
    /// The NIC under test; Type is a DeviceType name (NICWired, NICWireless, …).
    /// </summary>
    public class NICDeviceInfo
    {
        public int DeviceIndexNumber { get; set; }
        public string Type { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string? DUID { get; set; }
        public string MACAddress { get; set; } = string.Empty;
    }

    public class PingTestInput
    {
        public string IPAddress { get; set; } = string.Empty;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int Timeout { get; set; }
    }

    public class ROMTestInput
    {
        public string MACAddressExpression { get; set; } = string.Empty;
    }

    /// <summary>
    /// What a NIC test's native answer said.
    /// </summary>
    public class NICResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ReturnCode { get; set; }
        public string State { get; set; } = string.Empty;
        public int Progress { get; set; }
        public NICTestData NICTestData { get; set; } = new NICTestData();
    }

    public class NICTestData
    {
        public int SuccessfulPings { get; set; }
        public int FailedPings { get; set; }
        public int TotalPings { get; set; }
        public string ConnectionStatus { get; set; } = string.Empty;
        public string InterfaceDescription { get; set; } = string.Empty;
        public int IRQNumber { get; set; }
    }
}

namespace Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics
{
    public interface INICIRQTaskFactory
    {
        ICDXTask<object, IRQTaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput);
    }

    public interface INICPingTaskFactory
    {
        ICDXTask<PingTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput);
    }

    public interface INICROMTaskFactory
    {
        ICDXTask<ROMTestInput, ROMTaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo romTaskInput);
    }

    public interface INICWSTaskFactory
    {
        ICDXTask<NICWirelessTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput);
    }

    public interface INICWMTaskFactory
    {
        ICDXTask<NICWirelessTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput);
    }

    /// <summary>
    /// A NIC test's response: its result and the device it ran on.
    /// </summary>
    public abstract class NICTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, string duid, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent)
    {
        public NICResult Result { get; } = result;
        public string DUID { get; } = duid;
    }

    public class IRQTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, int deviceIndexNumber, string duid, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : NICTaskResponse(taskMetaData, startTime, endTime, resultCode, resultDescription, statusId, result, duid, scanCode, retestEndTime, telemetryEvent)
    {
        public int DeviceIndexNumber { get; } = deviceIndexNumber;
    }

    public class PingTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, int deviceIndexNumber, string duid, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : NICTaskResponse(taskMetaData, startTime, endTime, resultCode, resultDescription, statusId, result, duid, scanCode, retestEndTime, telemetryEvent)
    {
        public int DeviceIndexNumber { get; } = deviceIndexNumber;
    }

    public class ROMTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, int deviceIndexNumber, string duid, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent)
        : NICTaskResponse(taskMetaData, startTime, endTime, resultCode, resultDescription, statusId, result, duid, scanCode, retestEndTime, telemetryEvent)
    {
        public int DeviceIndexNumber { get; } = deviceIndexNumber;
    }

    public class WirelessStressTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, string deviceName, string duid, string scanCode, string retestEndTime)
        : NICTaskResponse(taskMetaData, startTime, endTime, resultCode, resultDescription, statusId, result, duid, scanCode, retestEndTime, null)
    {
        public string DeviceName { get; } = deviceName;
    }

    public class WirelessModuleTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, int resultCode, string resultDescription,
        StatusId statusId, NICResult result, string deviceName, string duid, string scanCode, string retestEndTime)
        : NICTaskResponse(taskMetaData, startTime, endTime, resultCode, resultDescription, statusId, result, duid, scanCode, retestEndTime, null)
    {
        public string DeviceName { get; } = deviceName;
    }
}
