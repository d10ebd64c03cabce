/*
 * Stands in for device collection by returning two fixed storage devices, without querying any
 * hardware.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;

namespace CDXCore.Samples.Utilities
{
    internal partial class FakeFusionDeviceCollector
    {
        /// <summary>
        /// 	The two devices that the sample hardware test supports.
        /// </summary>
        public Task<IList<IDevice>> CollectDevicesAsync()
        {
            // Both devices carry the same type text, the name of DeviceType.MassStorageAny, and
            // differ only in Name, DeviceName and DUID.
            IList<IDevice> devices = new List<IDevice>
            {
                new StorageDevice { Name = "SampleDevice1", DeviceName = "SampleDevice1", DUID = "SAMPLE\\DEVICE1", Type = DeviceType.MassStorageAny.ToString() },
                new StorageDevice { Name = "SampleDevice2", DeviceName = "SampleDevice2", DUID = "SAMPLE\\DEVICE2", Type = DeviceType.MassStorageAny.ToString() }
            };
            // Completes synchronously, and every call builds a new list.
            return Task.FromResult(devices);
        }
    }
}
