using System;
using IXVEVO.Vision.Utils.Logging;

namespace CDXCore.HardwareDetection
{

    /// <summary>
    /// This class has methods to find device type from PNPClass, Service, device ID and Name of device.
    /// </summary>
    public class HandleType
    {
        /// <summary>
        /// Initialize instance
        /// </summary>
        /// <param name="logger">Logger instance</param>
        public HandleType(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This method gets the device type from PNPClass, Service, device ID and Name and sets the type in device info.
        /// </summary>
        /// <param name="obj">Management Object that contains info like PNPclass, Service, device ID etc..</param>
        /// <param name="deInfo">Device Info to set device type</param>
        public void FindDeviceType(System.Management.ManagementObject obj, DeviceInfo deInfo)
        {
            // Missing WMI properties become empty strings, so the lookups below never see null.
            string name = obj["Name"]?.ToString() ?? "";
            string deviceId = obj["DeviceID"]?.ToString() ?? "";
            string pnpClass = obj["PNPClass"]?.ToString() ?? "";
            string service = obj["Service"]?.ToString() ?? "";

            // Get device type from PNPClass and Service
            deInfo.Type = GetDeviceType(pnpClass, service, deviceId, name).ToString();
            // Runs after the broad type is stored, because FindSpecificType parses deInfo.Type to
            // decide whether to refine it.
            FindSpecificType(obj, deInfo);
        }

        /// <summary>
        /// This method determines the device type based on PNP Class, Service, Device ID and name of the device.
        /// </summary>
        /// <param name="pnpClass">PNPClass of device</param>
        /// <param name="service">Service of device</param>
        /// <param name="deviceId">Device ID of device</param>
        /// <param name="name">Name of device</param>
        /// <returns>Return device type (interface type for storage devices. exception case -Device type)</returns>
        private DeviceType GetDeviceType(string pnpClass, string service, string deviceId, string name)
        {
            // Normalize the input to lowercase for comparisons
            pnpClass = (pnpClass ?? "").ToLower();
            service = (service ?? "").ToLower();
            deviceId = (deviceId ?? "").ToLower();
            name = (name ?? "").ToLower();

            // Check early based on PNPClass for quick returns
            try
            {
                // Comparisons are against lowercase literals, so they rely on the ToLower
                // normalization above.
                switch (pnpClass)
                {
                    case "monitor":
                        return DeviceType.Monitor;
                    case "display":
                        return DeviceType.DisplayAdapter;
                    case "hidclass":
                        // Check for phone specifically within HIDClass
                        return name.Contains("phone") ? DeviceType.HIDPhone : DeviceType.HIDPointingDevice;
                    case "keyboard":
                        return DeviceType.HIDKeyboard;
                    case "mouse":
                        return DeviceType.HIDMouse;
                    case "diskdrive":
                        if (service == "disk")
                        {
                            // "scsi" is checked before "usbstor", so an ID containing both is
                            // reported as SCSI.
                            if (deviceId.Contains("scsi")) return DeviceType.MassStorageSCSI;
                            if (deviceId.Contains("usbstor")) return DeviceType.MassStorageSata;
                            return DeviceType.MassStorageAny;
                        }
                        return DeviceType.MassStorageAny;
                    case "scsiadapter":
                        if (service == "spaceport")
                            return DeviceType.StorageControllerSata;
                        if (service == "stornvme")
                            return DeviceType.StorageControllerGeneric;
                        // Only these four exact service names count as SATA RAID; other names
                        // starting with "iastor" drop to the IDE default.
                        if (service == "iastora" || service == "iastorb" || service == "iastorf" || service == "iastors")
                            return DeviceType.StorageControllerSataRaid;
                        // Any service containing "sas" matches, so the exact "lsi_sas2i" test
                        // never changes the outcome.
                        if (service.Contains("sas") || service == "lsi_sas2i")
                            return DeviceType.StorageControllerSASRaid;
                        return DeviceType.StorageControllerIDE;
                    case "bluetooth":
                        return DeviceType.BluetoothController;
                    case "net":
                        return DeviceType.NIC;
                    case "system":
                        // Service matches are tested before device ID and name matches, so the
                        // first rule that hits wins; reordering changes the results.
                        if (service == "nhi")
                            return DeviceType.Thunderbolt;
                        else if (service == "volmgr")
                            return DeviceType.MassStorageVolume;
                        else if (service == "tsusbhub")
                            return DeviceType.USBHub;
                        else if (service == "intcoed" || service == "intcaudiobus")
                            return DeviceType.Audio;
                        else if (service == "mssmbios" || service == "basicrender" || service == "cad" || service == "iccwdt" || service == "vid" || service == "basicdisplay")
                            return DeviceType.Driver;
                        else if (deviceId.Contains("acpi") || deviceId.Contains("umb") || deviceId.Contains("host"))
                            return DeviceType.MotherboardDevice;
                        else if (name.Contains("thunderbolt"))
                            return DeviceType.Thunderbolt;
                        else if (name.Contains("processor"))
                            return DeviceType.Processor;
                        else if (name.Contains("audio") || deviceId.Contains("audio"))
                            return DeviceType.Audio;
                        else if (name.Contains("usbxhci"))
                            return DeviceType.USBController;
                        else
                            return DeviceType.Any;
                    case "battery":
                        return DeviceType.Battery;
                    case "audioendpoint":
                        return DeviceType.Audio;
                    case "processor":
                        return DeviceType.Processor;
                    case "usb":
                    case "usbdevice":
                        // Covers both the "usb" and "usbdevice" PNP classes.
                        if (service == "usbxhci")
                            return DeviceType.USBController;
                        else if (service == "usbhub3" || service == "usbccgp")
                            return DeviceType.USBHub;
                        else if (service == "usbstor")
                        {
                            if (deviceId.Contains("scsi"))
                                return DeviceType.MassStorageSCSI;
                            else
                                return DeviceType.MassStorageAny;
                        }
                        else
                            return DeviceType.Any;
                    case "camera":
                        return DeviceType.Camera;
                    case "computer":
                        return DeviceType.Computer;
                    case "media":
                        if (service == "cnxthdaudservice" || service == "rtkusbad" || service == "intcdaud" || service == "rtkusbad_03f00567")
                            return DeviceType.Audio;
                        else
                            return DeviceType.Any;
                    case "computeaccelerator":
                        return DeviceType.NeuralProcessor;
                    default:
                        return DeviceType.Any;  // Default case if no other rules apply
                }
            }
            catch (Exception e)
            {
                // Any exception maps the device to Any rather than reaching FindDeviceType's
                // caller.
                _logger.Error(1, $"Device Type Filteration failed with error : {e}");
                return DeviceType.Any;  // Return unknown in case of exceptions
            }
        }

        /// <summary>
        /// This method gets the specific device type from PNPClass, Name and Service of device.
        /// </summary>
        /// <param name="obj">Management Object that contains info like PNPclass, Service, device ID etc..</param>
        /// <param name="dvInfo">Device Info to set device type</param>
        private void FindSpecificType(System.Management.ManagementObject obj, DeviceInfo dvInfo)
        {
            if (dvInfo == null) return;

            // Values are uppercased here, unlike the lowercase used in GetDeviceType, so the
            // literals below must be uppercase.
            string pnpClass = (obj["PNPClass"] ?? "").ToString().ToUpper();
            string deviceId = (obj["DeviceID"] ?? "").ToString().ToUpper();
            string name = (obj["Name"] ?? "").ToString().ToUpper();
            string service = (obj["Service"] ?? "").ToString().ToUpper();

            DeviceType currentType = DeviceType.Any;

            try
            {
                // Get the current type set from dvInfo
                if (!string.IsNullOrEmpty(dvInfo.Type) && Enum.TryParse(dvInfo.Type, out DeviceType parsedType))
                {
                    currentType = parsedType;
                }

                // Any unclassified device is also checked against Win32_DiskDrive; if no drive
                // matches its DUID, its type stays as it was.
                if (currentType == DeviceType.Any || pnpClass.Contains("DISKDRIVE") || service.Contains("STOR"))
                {
                    FillDriveType(dvInfo);
                }
                else if (pnpClass.Contains("PROCESSOR"))
                {
                    dvInfo.Type = DeviceType.Processor.ToString();
                    return;
                }
                else if (currentType == DeviceType.NIC && (pnpClass.Contains("NET") || name.Contains("ADAPTER") || name.Contains("NIC")))
                {
                    // "VIRTUAL" is tested first, so a virtual wireless adapter is reported as
                    // NICVirtual.
                    if (name.Contains("VIRTUAL"))
                    {
                        dvInfo.Type = DeviceType.NICVirtual.ToString();
                    }
                    else if (name.Contains("WIRELESS") || name.Contains("WIFI") || name.Contains("802.11") || name.Contains("WI-FI"))
                    {
                        dvInfo.Type = DeviceType.NICWireless.ToString();
                    }
                    else if (name.Contains("ETHERNET") || name.Contains("LAN"))
                    {
                        dvInfo.Type = DeviceType.NICWired.ToString();
                    }
                    else if (name.Contains("BLUETOOTH"))
                    {
                        dvInfo.Type = DeviceType.NICBluetooth.ToString();
                    }
                    else
                    {
                        // Network devices that match no keyword are classed as virtual.
                        dvInfo.Type = DeviceType.NICVirtual.ToString();
                    }

                    return;
                }
                else if (currentType == DeviceType.Any)
                {
                    // Has no effect, since this branch is unreachable: currentType Any is already
                    // taken by the first branch.
                    dvInfo.Type = DeviceType.Any.ToString();
                }
            }
            catch (Exception e)
            {
                _logger.Error(1, $"Device Type Filteration failed while filtering for specific type with error : {e}");
                dvInfo.Type = DeviceType.Any.ToString();
            }
        }

        /// <summary>
        /// This method sets the device type according to information for Massstorage devices from Win32_DiskDrive WMI class
        /// </summary>
        /// <param name="dvInfo">Device Info</param>
        private void FillDriveType(DeviceInfo dvInfo)
        {
            // Runs a full Win32_DiskDrive query on every call, so each classified device costs one
            // WMI enumeration.
            using System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            try
            {
                using System.Management.ManagementObjectCollection drives = searcher.Get();
                foreach (System.Management.ManagementObject device in drives)
                {
                    string dmDeviceId = device["PNPDeviceID"]?.ToString() ?? "";
                    // Exact, case-sensitive match of the WMI PNPDeviceID against the stored DUID.
                    if (dmDeviceId == dvInfo.DUID)
                    {
                        string interfaceType = device["InterfaceType"]?.ToString() ?? "Unknown";
                        // An NVMe device ID takes priority over the reported InterfaceType.
                        if (dmDeviceId.IndexOf("NVME", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            dvInfo.Type = DeviceType.MassStorageNVMe.ToString();   //	NVMe Controller
                        }
                        else if (interfaceType.Equals("SATA", StringComparison.OrdinalIgnoreCase))
                        {
                            dvInfo.Type = DeviceType.MassStorageSata.ToString();   //	SATA Controller
                        }
                        else if (interfaceType.Equals("SCSI", StringComparison.OrdinalIgnoreCase))
                        {
                            if (dmDeviceId.IndexOf("NVME", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dvInfo.Type = DeviceType.MassStorageNVMe.ToString(); // NVMe Controller 
                            }
                            else
                            {
                                // SCSI-reported drives without NVMe in the ID are classed as SATA.
                                dvInfo.Type = DeviceType.MassStorageSata.ToString(); // SCSI / SATA / SAS / NVMe (SCSI is used for compatibility with older systems but SATA is the common interface for hard drives)
                            }
                        }
                        else
                        {
                            dvInfo.Type = DeviceType.MassStorageAny.ToString();
                        }

                    }
                    device.Dispose();
                }
            }
            catch (Exception e)
            {
                // On query failure the device is still marked as mass storage, even if it was not
                // a drive.
                _logger.Error(1, $"Device Type Filteration failed while filtering for specific Drive type with error : {e}");
                dvInfo.Type = DeviceType.MassStorageAny.ToString();
            }
        }

        private ILogger _logger;
    }
}
