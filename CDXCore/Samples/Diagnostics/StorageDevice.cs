/*
 * Data holder implementing IDevice, with extra storage and WMI-style fields such as path, PNP IDs,
 * compatible IDs and location info; every member except DriveNumberString is settable.
 * SampleHardwareDiagnostic casts each collected device to this type, and
 * SampleStorageHealthDiagnostic takes a list of them.
 */
using CDXCore.Interfaces;

namespace CDXCore.Samples.Diagnostics;

public class StorageDevice : IDevice
{
    public string DriveNumberString { get; }
    public string Name { get; set; }

    public string ClassName { get; set; }

    public string DeviceID { get; set; }

    public string DeviceInstanceID { get; set; }

    public string DeviceName { get; set; }

    public string DUID { get; set; }
    public uint DevInst { get; set; }


    public string Path { get; set; }

    public string PNPDeviceID { get; set; }

    public string PNPClass { get; set; }

    public string Type { get; set; }

    public string Status { get; set; }

    public string ClassGUID { get; set; }

    public string Model { get; set; }

    public string Manufacturer { get; set; }

    public string[] CompatibleIDs { get; set; }

    public string CreationClassName { get; set; }

    public string Description { get; set; }

    public string LocationInfo { get; set; }

    public string Service { get; set; }

    public string SystemCreationClassName { get; set; }

    public string[] HardwareIDs { get; set; }
    /// <summary>
    /// nint is the same type as IntPtr, so this matches DevHandle on DeviceInfo.
    /// </summary>
    public nint DevHandle { get; set; }

}
