// Stand-in for the host program's contract types (the bridge client and its models): the drive
// self-test's factory, device, input, response, the native storage data, and the drive
// information it fills.
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using HP.Vision.Models.CDX;
using HP.Vision.Utils.Logging;

namespace Hp.Bridge.Client.BusinessLogic.StorageBL.Data
{
    /// <summary>
    /// The drive under test: its handle (\\.\PHYSICALDRIVEn) and its DeviceType name.
    /// </summary>
    public class StorageDeviceInfo
    {
        public string DriveHandleStr { get; set; } = string.Empty;
        public string DriveType { get; set; } = string.Empty;
        public string? DUID { get; set; }
    }

    /// <summary>
    /// The ATA self-test subcommands.
    /// </summary>
    public enum DSTType
    {
        Short = 1,
        Extended = 2
    }

    public class DSTTestInput
    {
        public DSTType TestType { get; set; } = DSTType.Short;
    }

    /// <summary>
    /// What the native storage library read from the drive: SMART attributes, or the NVMe data.
    /// </summary>
    public class StorageData
    {
        public List<SMART_ATTR>? smartAttributes { get; set; }
        public NVME_DEVICE_INFO? di { get; set; }
    }

    public class NVME_DEVICE_INFO
    {
        public NVME_IDENTIFY_CONTROLLER? nvmeIdentifyBuff { get; set; }
        public NVME_HEALTH_INFO_LOG? nvmeHealthLog { get; set; }
    }

    public class NVME_IDENTIFY_CONTROLLER
    {
        /// <summary>
        /// The serial number, ASCII padded with spaces.
        /// </summary>
        public byte[]? SN { get; set; }
    }

    public class SMART_ATTR
    {
        public byte attributeID { get; set; }
        public SMART_ATTR_FLAGS? attributeFlags { get; set; }
        public byte attributeValue { get; set; }
        public byte worstNormalizedValue { get; set; }
        public byte[]? rawAttributeValue { get; set; }
        public byte[]? VendorSpecific { get; set; }
        public byte threshold { get; set; }
    }

    public class SMART_ATTR_FLAGS
    {
        public bool warranty { get; set; }
        public bool off_line { get; set; }
        public bool performance { get; set; }
        public bool error_rate { get; set; }
        public bool event_count { get; set; }
        public bool self_preservation { get; set; }
        public bool RESERVED1 { get; set; }
        public bool RESERVED2 { get; set; }
    }

    /// <summary>
    /// The NVMe SMART / health information log as the drive gives it: the temperature in Kelvin,
    /// the counters as little-endian bytes.
    /// </summary>
    public class NVME_HEALTH_INFO_LOG
    {
        public byte CriticalWarning { get; set; }
        public byte AvailableSpaceLow { get; set; }
        public byte TemperatureThreshold { get; set; }
        public byte ReliabilityDegraded { get; set; }
        public byte ReadOnly { get; set; }
        public byte VolatileMemoryBackupDeviceFailed { get; set; }
        public byte Reserved { get; set; }
        public byte[]? Temperature { get; set; }
        public byte AvailableSpare { get; set; }
        public byte AvailableSpareThreshold { get; set; }
        public byte PercentageUsed { get; set; }
        public byte[]? Reserved0 { get; set; }
        public byte[]? DataUnitRead { get; set; }
        public byte[]? DataUnitWritten { get; set; }
        public byte[]? HostReadCommands { get; set; }
        public byte[]? HostWrittenCommands { get; set; }
        public byte[]? ControllerBusyTime { get; set; }
        public byte[]? PowerCycle { get; set; }
        public byte[]? PowerOnHours { get; set; }
        public byte[]? UnsafeShutdowns { get; set; }
        public byte[]? MediaErrors { get; set; }
        public byte[]? ErrorInfoLogEntryCount { get; set; }
        public uint WarningCompositeTemperatureTime { get; set; }
        public uint CriticalCompositeTemperatureTime { get; set; }
        public ushort TemperatureSensor1 { get; set; }
        public ushort TemperatureSensor2 { get; set; }
        public ushort TemperatureSensor3 { get; set; }
        public ushort TemperatureSensor4 { get; set; }
        public ushort TemperatureSensor5 { get; set; }
        public ushort TemperatureSensor6 { get; set; }
        public ushort TemperatureSensor7 { get; set; }
        public ushort TemperatureSensor8 { get; set; }
        public byte[]? Reserved1 { get; set; }
    }
}

namespace Hp.Bridge.Client.BusinessLogic.StorageBL.Diagnostics
{
    public interface IDSTTaskFactory
    {
        ICDXTask<DSTTestInput, DSTTaskResponse, ITaskMetaData> GetTask(ILogger logger, StorageDeviceInfo device);
    }

    public class DSTTaskResponse(ITaskMetaData taskMetaData, DateTime startTime, DateTime endTime, StatusId statusId, int resultCode,
        string resultDescription, StorageDriveInfo driveInfo, string scanCode, string retestEndTime, ITelemetryEvent? telemetryEvent, string issueDescription)
        : BridgeTaskResponse(taskMetaData, startTime, endTime, statusId, resultCode, resultDescription, scanCode, retestEndTime, telemetryEvent, issueDescription)
    {
        public StorageDriveInfo DriveInfo { get; } = driveInfo;
    }
}

namespace HP.Vision.Models.CDX
{
    /// <summary>
    /// A drive as the host shows it.
    /// </summary>
    public class StorageDriveInfo
    {
        public string DriveHandleStr { get; set; } = string.Empty;
        public string DriveType { get; set; } = string.Empty;
        public string? DriveName { get; set; }
        public string? SerialNumber { get; set; }
        public string? FirmwareRevision { get; set; }
        public long DriveCapacityInBytes { get; set; }
        public int BytesPerSector { get; set; }
        public bool IsSolidStateDrive { get; set; }
        public short Temperature { get; set; }
        public int SSDWearPercent { get; set; }
        public List<SmartAttribute>? SMARTAttributes { get; set; }
        public NVME_IDENTIFY_CONTROLLER? NVMeIdentifyBuff { get; set; }
        public NVMeHealthLog? NVMeHealthLog { get; set; }
        public List<string>? DriveHealthFlags { get; set; }
    }

    public class SmartAttribute
    {
        public byte AttributeID { get; set; }
        public SmartAttributeFlags AttributeFlags { get; set; } = new SmartAttributeFlags();
        public byte AttributeValue { get; set; }
        public byte WorstNormalizedValue { get; set; }
        public ulong RawAttributeValue { get; set; }
        public ushort VendorSpecific { get; set; }
        public byte Threshold { get; set; }
    }

    public class SmartAttributeFlags
    {
        public bool Warranty { get; set; }
        public bool Off_Line { get; set; }
        public bool Performance { get; set; }
        public bool Error_Rate { get; set; }
        public bool Event_Count { get; set; }
        public bool Self_Preservation { get; set; }
        public bool RESERVED1 { get; set; }
        public bool RESERVED2 { get; set; }
    }

    /// <summary>
    /// The NVMe health log decoded: the temperature in Celsius, the counters as numbers.
    /// </summary>
    public class NVMeHealthLog
    {
        public byte CriticalWarning { get; set; }
        public byte AvailableSpaceLow { get; set; }
        public byte TemperatureThreshold { get; set; }
        public byte ReliabilityDegraded { get; set; }
        public byte ReadOnly { get; set; }
        public byte VolatileMemoryBackupDeviceFailed { get; set; }
        public byte Reserved { get; set; }
        public short Temperature { get; set; }
        public byte AvailableSpare { get; set; }
        public byte AvailableSpareThreshold { get; set; }
        public byte PercentageUsed { get; set; }
        public ulong Reserved0 { get; set; }
        public ulong DataUnitRead { get; set; }
        public ulong DataUnitWritten { get; set; }
        public ulong HostReadCommands { get; set; }
        public ulong HostWrittenCommands { get; set; }
        public ulong ControllerBusyTime { get; set; }
        public ulong PowerCycle { get; set; }
        public ulong PowerOnHours { get; set; }
        public ulong UnsafeShutdowns { get; set; }
        public ulong MediaErrors { get; set; }
        public ulong ErrorInfoLogEntryCount { get; set; }
        public uint WarningCompositeTemperatureTime { get; set; }
        public uint CriticalCompositeTemperatureTime { get; set; }
        public ushort TemperatureSensor1 { get; set; }
        public ushort TemperatureSensor2 { get; set; }
        public ushort TemperatureSensor3 { get; set; }
        public ushort TemperatureSensor4 { get; set; }
        public ushort TemperatureSensor5 { get; set; }
        public ushort TemperatureSensor6 { get; set; }
        public ushort TemperatureSensor7 { get; set; }
        public ushort TemperatureSensor8 { get; set; }
        public ulong Reserved1 { get; set; }
    }
}
