/*
 * Describes a PNP device as settable properties for identity, class, status, vendor details,
 * driver service and hardware ids.
 */
namespace CDXCore.Interfaces
{
    public interface IDevice
    {
        string Name { get; set; }

        string ClassName { get; set; }
        
        string DeviceID { get; set; }

        string DeviceInstanceID { get; set; }

        string DeviceName { get; set; }

        string DUID { get; set; }

        uint DevInst { get; set; }

        /// <summary>
        /// This is a native-sized integer, so its width follows the process bitness.
        /// </summary>
        nint DevHandle { get; set; }

        string Type { get; set; }

        string Status { get; set; }

        string ClassGUID { get; set; }

        string Model { get; set; }

        string Manufacturer { get; set; }

        string Description { get; set; }

        string Service { get; set; }

        string[] HardwareIDs { get; set; }
    }
}
