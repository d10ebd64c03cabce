/*
 * Fills a StorageDriveInfo from two sources: raw test-side StorageData (SMART attributes, or the
 * NVMe identify buffer and health log) converted by CopyStorageDatatoDriveInfo, and WMI
 * Win32_DiskDrive data plus a seek-penalty device query read by PopulateDriveInfoFromWmi. The WMI
 * step reads NVMeIdentifyBuff, NVMeHealthLog and SMARTAttributes already on the drive for the
 * serial number and temperature, so the storage data must be copied in first. Raw byte arrays are
 * turned into numbers with BitConverter, which uses the machine's byte order. Apart from a null
 * drive, failures are logged and leave fields null or zero rather than throwing.
 */
using CDXCore;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using HP.Vision.Models.CDX;
using HP.Vision.Utils.Logging;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace IxleNix
{
    internal class DriveInfoHelper
    {
        private readonly ILogger _logger;
        public DriveInfoHelper(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Populates drive information from WMI (Windows Management Instrumentation)
        /// </summary>
        /// <param name="drvHandle">The physical drive handle/path</param>
        /// <param name="drive">The StorageDriveInfo object to populate</param>
        public void PopulateDriveInfoFromWmi(string drvHandle, StorageDriveInfo drive)
        {
            // This check sits outside the try, so a null drive reaches the caller; every later
            // failure, including a null drvHandle, is caught and only logged.
            if (drive == null)
                throw new ArgumentNullException(nameof(drive));

            try
            {
                // The device ID is escaped for a WQL string literal: each backslash is doubled and
                // single quotes are escaped, so \\.\PHYSICALDRIVE0 becomes \\\\.\\PHYSICALDRIVE0
                // inside the quotes.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_DiskDrive WHERE DeviceID = '" + drvHandle.Replace("\\", "\\\\").Replace("'", "\\'") + "'");

                foreach (ManagementObject diskDrive in searcher.Get())
                {
                    // WMI properties can come back as null or DBNull; both are mapped to null
                    // instead of the string "".
                    drive.DriveName = diskDrive["Model"] == DBNull.Value ? null : diskDrive["Model"]?.ToString();

                    // For NVMe drives, use the serial number from the NVMe identify data
                    // For HDD or other drives, use WMI data
                    if (drive.DriveType == DeviceType.MassStorageNVMe.ToString() && drive.NVMeIdentifyBuff?.SN != null)
                    {
                        // DriveType equal to DeviceType.MassStorageNVMe is treated as the NVMe case
                        // throughout this class, so the identify data must already be copied in.
                        drive.SerialNumber = DecodeNvmeAsciiBytes(drive.NVMeIdentifyBuff.SN);
                    }
                    else
                    {
                        // The WMI serial is trimmed of surrounding whitespace, while the NVMe path
                        // trims spaces and NUL padding, so the two sources produce comparable
                        // strings.
                        drive.SerialNumber = diskDrive["SerialNumber"] == DBNull.Value ? null : diskDrive["SerialNumber"]?.ToString()?.Trim();
                    }

                    drive.FirmwareRevision = diskDrive["FirmwareRevision"] == DBNull.Value ? null : diskDrive["FirmwareRevision"]?.ToString();

                    // Size and BytesPerSector are written only when WMI reports them, so any
                    // earlier values on the drive survive a missing property.
                    if (diskDrive["Size"] != null && diskDrive["Size"] != DBNull.Value)
                    {
                        drive.DriveCapacityInBytes = Convert.ToInt64(diskDrive["Size"]);
                    }

                    if (diskDrive["BytesPerSector"] != null && diskDrive["BytesPerSector"] != DBNull.Value)
                    {
                        drive.BytesPerSector = Convert.ToInt32(diskDrive["BytesPerSector"]);
                    }

                    // Check if it's an SSD
                    drive.IsSolidStateDrive = DriveHelper.IsSSD(drive.DriveHandleStr);
                    // Only the first matching WMI instance is used; the SSD check above uses
                    // drive.DriveHandleStr rather than drvHandle, so that field must hold an
                    // openable device path. If no instance matches, nothing in the loop runs and
                    // the temperature step below still does.
                    break;
                }
                // Temperature has its own try so that a failure here zeroes only Temperature and
                // keeps the WMI fields already set above.
                try
                {
                    if (drive.DriveType == DeviceType.MassStorageNVMe.ToString())
                    {
                        if (drive.NVMeHealthLog != null)
                        {
                            // NVMeHealthLog.Temperature is already in Celsius, converted by
                            // GetNvmeTemperature during ConvertToNVMeHealthLog.
                            drive.Temperature = drive.NVMeHealthLog.Temperature;
                        }
                    }
                    else
                    {
                        // The first attribute with ID 194 or 190 in list order wins, and only the
                        // low byte of its decoded raw value is kept: a raw value of 0x280023 gives
                        // 0x23, which is 35.
                        var tempAttr = drive.SMARTAttributes?.FirstOrDefault(a => a.AttributeID == 194 || a.AttributeID == 190);
                        if (tempAttr != null)
                        {
                            drive.Temperature = (short)(tempAttr.RawAttributeValue & 0xFF);
                        }
                    }

                }
                catch (Exception ex) 
                {
                    // The catch resets Temperature to 0 so that no partly computed value is left
                    // behind.
                    drive.Temperature = 0;
                    _logger.Error(0, "SHSTest - Temperature Extraction got failed with : " + ex.Message);
                }
              
            }
            catch (Exception ex)
            {
                // An exception here stops the loop where it happened; fields assigned before the
                // failure keep their new values.
                _logger.Error(0, "SHSTest - WMI Call get failed while trying to get Drive Info" + ex.Message);
            }
        }


        /// <summary>
        /// Reads the first two bytes as an unsigned Kelvin value and subtracts 273. For example,
        /// bytes {0x3B, 0x01} give 315 K, which becomes 42. Fewer than two bytes yield 0.
        /// </summary>
        private static short GetNvmeTemperature(byte[] tempBytes)
        {
            if (tempBytes == null || tempBytes.Length < 2)
                return 0;

            ushort tempK = BitConverter.ToUInt16(tempBytes, 0);
            return (short)(tempK - 273); // Convert Kelvin → Celsius
        }

        /// <summary>
        /// Returns null for null or empty input; otherwise decodes the bytes as ASCII and strips
        /// spaces and NUL padding from both ends.
        /// </summary>
        private static string DecodeNvmeAsciiBytes(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return null;
            // Typically 20 bytes for SN, 40 bytes for FR
            return Encoding.ASCII.GetString(raw).Trim(' ', '\0');
        }
        /// <summary>
        /// Branches on DriveType: non-NVMe drives get converted SMART attributes, and NVMe drives
        /// get the identify buffer and a converted health log. SSDWearPercent is then derived in a
        /// separate try, so it runs even when the copy failed.
        /// </summary>
        public void CopyStorageDatatoDriveInfo(StorageDriveInfo driveInfo, StorageData storageData)
        {
            try
            {
                if (driveInfo.DriveType != DeviceType.MassStorageNVMe.ToString())
                {
                    // NVMe fields are cleared only when SMART data is present; with no SMART data
                    // on a non-NVMe drive, whatever NVMe fields the drive already held are left
                    // unchanged.
                    if(storageData.smartAttributes != null && storageData.smartAttributes.Count > 0)
                    {
                        driveInfo.SMARTAttributes = ConvertSmartAttributes(storageData.smartAttributes);
                        // For -> driveType = HDD or AnyOtherDriveType
                        driveInfo.NVMeIdentifyBuff = null;
                        driveInfo.NVMeHealthLog = null;
                    }
                    else
                    {
                        driveInfo.SMARTAttributes = null;
                    }
                }
                else
                {
                    if (storageData.di?.nvmeIdentifyBuff != null)
                    {
                        // The identify buffer is stored without conversion;
                        // PopulateDriveInfoFromWmi later decodes its SN bytes for the serial
                        // number.
                        driveInfo.NVMeIdentifyBuff = storageData.di.nvmeIdentifyBuff;
                    }
                    else
                    {
                        driveInfo.NVMeIdentifyBuff = null; // Explicitly null if not present
                    }
                    if (storageData.di?.nvmeHealthLog != null)
                    {
                        driveInfo.NVMeHealthLog = ConvertToNVMeHealthLog(storageData.di.nvmeHealthLog);
                    }
                    else
                    {
                        driveInfo.NVMeHealthLog = null; // Explicitly null if not present
                    }
                }

            }
            catch (Exception ex)
            {
                // On any failure all four derived fields are cleared, so the wear step below finds
                // no data and sets SSDWearPercent to 0.
                _logger.Error(8, "SHSTest - Failed to copy SMART data from TestSide to Wrapper side with error: " + ex.Message);
                driveInfo.NVMeIdentifyBuff = null;
                driveInfo.NVMeHealthLog = null;
                driveInfo.SMARTAttributes = null;
                driveInfo.DriveHealthFlags = null;
            }

            // Calculate SSDWearPercent from NVMe HealthLog or SMART Attributes
            try
            {
                // NVMe PercentageUsed takes priority over SMART, because a drive that went through
                // the NVMe branch has no SMART list here.
                if (driveInfo.NVMeHealthLog != null)
                {
                    driveInfo.SSDWearPercent = driveInfo.NVMeHealthLog.PercentageUsed;
                }
                else if (driveInfo.SMARTAttributes != null && driveInfo.SMARTAttributes.Count > 0)
                {
                    // Common SSD wear attributes: 173 (Wear_Leveling), 231 (SSD_Life_Left), 233 (Media_Wearout_Indicator), 177 (Wear_Range_Delta)
                    var wearAttr = driveInfo.SMARTAttributes.FirstOrDefault(a =>
                        a.AttributeID == 173 || a.AttributeID == 231 || a.AttributeID == 233);
                    if (wearAttr != null)
                    {
                        // For attributes 173, 231, 233: value = remaining life, so wear = 100 - value
                        // For attribute 177: value = wear range delta, so wear = value
                        driveInfo.SSDWearPercent = 100 - wearAttr.AttributeValue;
                    }
                    else
                    {
                        // Attribute 177 is consulted only when none of 173, 231 or 233 exists, and
                        // its value is used directly: 177 = 5 gives a wear of 5. If the list has
                        // none of these IDs, SSDWearPercent keeps its previous value instead of
                        // being set to 0.
                        var deltaAttr = driveInfo.SMARTAttributes.FirstOrDefault(a => a.AttributeID == 177);
                        if (deltaAttr != null)
                        {
                            driveInfo.SSDWearPercent = deltaAttr.AttributeValue;
                        }
                    }
                }
                else
                {
                    driveInfo.SSDWearPercent = 0; // Default to 0 if no wear data available
                }
            }
            catch (Exception ex)
            {
                driveInfo.SSDWearPercent = 0;
                _logger.Error(8, "SHSTest - SSDWear value not able to extract with error : " + ex.Message);
            }
        }
        /// <summary>
        /// A null input yields an empty NVMeHealthLog, never null. One-byte and flag fields are
        /// copied directly, Temperature goes through the Kelvin-to-Celsius conversion, and each
        /// byte-array counter goes through DecodeCounter.
        /// </summary>
        public static NVMeHealthLog? ConvertToNVMeHealthLog(NVME_HEALTH_INFO_LOG? raw)
        {
            if (raw == null) return new NVMeHealthLog();

            return new NVMeHealthLog
            {
                CriticalWarning = raw.CriticalWarning,
                AvailableSpaceLow = raw.AvailableSpaceLow,
                TemperatureThreshold = raw.TemperatureThreshold,
                ReliabilityDegraded = raw.ReliabilityDegraded,
                ReadOnly = raw.ReadOnly,
                VolatileMemoryBackupDeviceFailed = raw.VolatileMemoryBackupDeviceFailed,
                Reserved = raw.Reserved,

                AvailableSpare = raw.AvailableSpare,
                AvailableSpareThreshold = raw.AvailableSpareThreshold,
                PercentageUsed = raw.PercentageUsed,
                WarningCompositeTemperatureTime = raw.WarningCompositeTemperatureTime,
                CriticalCompositeTemperatureTime = raw.CriticalCompositeTemperatureTime,
                TemperatureSensor1 = raw.TemperatureSensor1,
                TemperatureSensor2 = raw.TemperatureSensor2,
                TemperatureSensor3 = raw.TemperatureSensor3,
                TemperatureSensor4 = raw.TemperatureSensor4,
                TemperatureSensor5 = raw.TemperatureSensor5,
                TemperatureSensor6 = raw.TemperatureSensor6,
                TemperatureSensor7 = raw.TemperatureSensor7,
                TemperatureSensor8 = raw.TemperatureSensor8,


                Temperature = GetNvmeTemperature(raw.Temperature), // Convert Kelvin to C
                Reserved0 = DecodeCounter(raw.Reserved0),
                DataUnitRead = DecodeCounter(raw.DataUnitRead),
                DataUnitWritten = DecodeCounter(raw.DataUnitWritten),
                HostReadCommands = DecodeCounter(raw.HostReadCommands),
                HostWrittenCommands = DecodeCounter(raw.HostWrittenCommands),
                ControllerBusyTime = DecodeCounter(raw.ControllerBusyTime),
                PowerCycle = DecodeCounter(raw.PowerCycle),
                PowerOnHours = DecodeCounter(raw.PowerOnHours),
                UnsafeShutdowns = DecodeCounter(raw.UnsafeShutdowns),
                MediaErrors = DecodeCounter(raw.MediaErrors),
                ErrorInfoLogEntryCount = DecodeCounter(raw.ErrorInfoLogEntryCount),
                Reserved1 = DecodeCounter(raw.Reserved1)
            };
        }

        /// <summary>
        /// Zero-extends or truncates to eight bytes: {0x10, 0x27} becomes 10000, and any bytes past
        /// the eighth are dropped, so only the low 64 bits of a wider counter are kept. Null or
        /// empty input gives 0.
        /// </summary>
        private static ulong DecodeCounter(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return 0;
            byte[] full = new byte[8];
            Array.Copy(raw, full, Math.Min(raw.Length, 8));
            return BitConverter.ToUInt64(full, 0);
        }
        /// <summary>
        /// Uses at most the first six bytes and leaves the top two as zero, so {0x23, 0, 0x28, 0,
        /// 0, 0, 0xFF} decodes to 0x280023 and the seventh byte is ignored.
        /// </summary>
        private static ulong DecodeRawAttributeValue(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                return 0;

            byte[] full = new byte[8];
            Array.Copy(raw, full, Math.Min(raw.Length, 6));
            return BitConverter.ToUInt64(full, 0);
        }

        /// <summary>
        /// Reads at most two bytes as a ushort; a one-byte array is zero-filled, so {0x05} gives 5.
        /// </summary>
        private static ushort DecodeVendorSpecific(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                return 0;

            byte[] full = new byte[2];
            Array.Copy(raw, full, Math.Min(raw.Length, 2));
            return BitConverter.ToUInt16(full, 0);
        }

        /// <summary>
        /// A null input returns a default SmartAttribute. Missing flags become an empty
        /// SmartAttributeFlags, so AttributeFlags is never null in the result.
        /// </summary>
        public static SmartAttribute ConvertToSmartAttribute(SMART_ATTR? raw)
        {
            if (raw == null)
                return new SmartAttribute();

            return new SmartAttribute
            {
                AttributeID = raw.attributeID,
                AttributeValue = raw.attributeValue,
                WorstNormalizedValue = raw.worstNormalizedValue,
                Threshold = raw.threshold,

                AttributeFlags = raw.attributeFlags != null
                    ? new SmartAttributeFlags
                    {
                        Warranty = raw.attributeFlags.warranty,
                        Off_Line = raw.attributeFlags.off_line,
                        Performance = raw.attributeFlags.performance,
                        Error_Rate = raw.attributeFlags.error_rate,
                        Event_Count = raw.attributeFlags.event_count,
                        Self_Preservation = raw.attributeFlags.self_preservation,
                        RESERVED1 = raw.attributeFlags.RESERVED1,
                        RESERVED2 = raw.attributeFlags.RESERVED2
                    }
                    : new SmartAttributeFlags(),

                RawAttributeValue = DecodeRawAttributeValue(raw.rawAttributeValue),
                VendorSpecific = DecodeVendorSpecific(raw.VendorSpecific)
            };
        }
        /// <summary>
        /// Always returns a list, empty for null input, and keeps source order. That order matters
        /// because the temperature and wear lookups take the first matching ID. Null entries become
        /// default attributes rather than being skipped.
        /// </summary>
        public static List<SmartAttribute> ConvertSmartAttributes(IList<SMART_ATTR>? rawList)
        {
            var result = new List<SmartAttribute>();
            if (rawList == null) return result;

            foreach (var raw in rawList)
            {
                result.Add(ConvertToSmartAttribute(raw));
            }

            return result;
        }
    }

    public static class DriveHelper
    {
        /// <summary>
        /// Opens the device with zero desired access, which is enough for a property query and
        /// needs no read or write rights. It then asks whether seeks incur a penalty; no penalty is
        /// treated as an SSD. A failure to open the device or a failed query returns false, so
        /// undetermined drives count as not solid-state.
        /// </summary>
        public static bool IsSSD(string physicalDrivePath)
        {
            SafeFileHandle handle = CreateFile(
                physicalDrivePath,
                0,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero,
                OPEN_EXISTING,
                0,
                IntPtr.Zero);

            if (handle.IsInvalid)
                return false;

            var query = new STORAGE_PROPERTY_QUERY
            {
                PropertyId = STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty,
                QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery
            };

            var penaltyDescriptor = new DEVICE_SEEK_PENALTY_DESCRIPTOR();
            bool success = DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY,
                ref query, Marshal.SizeOf(query),
                ref penaltyDescriptor, Marshal.SizeOf(penaltyDescriptor),
                out _, IntPtr.Zero);

            // The handle is closed before the result is checked, so it is released whether or not
            // the query succeeded.
            handle.Close();

            if (!success)
                return false;

            return !penaltyDescriptor.IncursSeekPenalty;
        }
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint OPEN_EXISTING = 3;

        private const int IOCTL_STORAGE_QUERY_PROPERTY = 0x2d1400;

        private enum STORAGE_QUERY_TYPE
        {
            PropertyStandardQuery = 0
        }

        private enum STORAGE_PROPERTY_ID
        {
            StorageDeviceSeekPenaltyProperty = 7
        }

        /// <summary>
        /// This layout must match the native query structure: both enums marshal as 4-byte ints,
        /// and the single AdditionalParameters byte fills the native variable-length tail.
        /// Marshal.SizeOf of this struct gives the input buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public STORAGE_PROPERTY_ID PropertyId;
            public STORAGE_QUERY_TYPE QueryType;
            public byte AdditionalParameters;
        }

        /// <summary>
        /// IncursSeekPenalty is marshaled as one byte (U1) to match the native one-byte BOOLEAN;
        /// default bool marshaling uses four bytes and would misread the field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            [MarshalAs(UnmanagedType.U1)]
            public bool IncursSeekPenalty;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            int dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            ref DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);
    }
}
