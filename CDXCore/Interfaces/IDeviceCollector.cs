/*
 * Gathers devices asynchronously and returns them as a list of IDevice records.
 */
namespace CDXCore.Interfaces
{
    public interface IDeviceCollector
    {
        Task<IList<IDevice>> CollectDevicesAsync();
    }
}
