/*
 * Lists every Plug and Play entity that WMI reports through Win32_PnPEntity as a DeviceInfo
 * record, copying its name, IDs, class, vendor, status and hardware IDs. Each record is then
 * passed, along with its management object, to a HandleType instance built from the same logger
 * before the record is added to the list. If the query or the loop throws, the error is logged and
 * one placeholder entry is appended to whatever was already collected, so callers get a non-empty
 * list on error.
 */
using System.Management;

using CDXCore.Interfaces;

using IXVEVO.Vision.Utils.Logging;

using Microsoft.Win32;

namespace CDXCore.HardwareDetection
{
    public class DeviceEnumerator
    {
        private ILogger _logger;


        /// <summary>
        /// Created once in the constructor with this class's logger and shared by every
        /// GetAllDevices call.
        /// </summary>
        private HandleType handleType;
        public DeviceEnumerator(ILogger logger)
        {
            _logger = logger;
            handleType = new HandleType(_logger);
        }

        public List<DeviceInfo> GetAllDevices()
        {
            var list = new List<DeviceInfo>();

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
                using ManagementObjectCollection entities = searcher.Get();
                foreach (ManagementObject mo in entities)
                {
                    // Name and DeviceName both take the WMI Name, and DUID and DeviceID both take
                    // DeviceID. A missing name becomes "Unknown Device", other missing strings
                    // become empty, and a missing HardwareID becomes an empty array.
                    DeviceInfo info = new DeviceInfo()
                    {
                        Name = mo["Name"]?.ToString() ?? "Unknown Device",
                        DeviceName = mo["Name"]?.ToString() ?? "Unknown Device",
                        DUID = mo["DeviceID"]?.ToString() ?? string.Empty,
                        DeviceID = mo["DeviceID"]?.ToString() ?? string.Empty,
                        DeviceInstanceID = mo["PNPDeviceID"]?.ToString() ?? string.Empty,
                        ClassName = mo["PNPClass"]?.ToString() ?? string.Empty,
                        ClassGUID = mo["ClassGuid"]?.ToString() ?? string.Empty,
                        Manufacturer = mo["Manufacturer"]?.ToString() ?? string.Empty,
                        Description = mo["Description"]?.ToString() ?? string.Empty,
                        Service = mo["Service"]?.ToString() ?? string.Empty,
                        Status = mo["Status"]?.ToString() ?? string.Empty,
                        Model = mo["Caption"]?.ToString() ?? string.Empty,
                        HardwareIDs = mo["HardwareID"] != null ? (string[])mo["HardwareID"] : new string[0],
                        Type = "All"
                    };




                    // Runs after the WMI values and the default Type "All" are filled in, so any
                    // field it sets on info replaces them.
                    handleType.FindDeviceType(mo, info);

                    list.Add(info);
                    // Each object is disposed once it has been read. The collection and the
                    // searcher are released by their using declarations when the try block ends.
                    mo.Dispose();
                }
            }
            catch (Exception ex)
            {

                _logger.Error(1, $"ManagementObjectSearcher got failed to collect PNP Devices with error : {ex}");
                list.Add(new DeviceInfo { Name = "Error fetching devices", DUID = string.Empty, Type = DeviceType.Any.ToString() });
            }




            return list;
        }
    }

    public class DeviceInfo : IDevice
    {
        public string Name { get; set; }
        public string ClassName { get; set; }
        public string DeviceID { get; set; }
        public string DeviceInstanceID { get; set; }
        public string DeviceName { get; set; }
        public string DUID { get; set; }
        public uint DevInst { get; set; }
        public IntPtr DevHandle { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string ClassGUID { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        public string Service { get; set; }
        public string[] HardwareIDs { get; set; }
    }
}
