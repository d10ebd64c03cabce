using CDXCore;
using CDXCore.Interfaces;

namespace CDXCore.Samples.Utilities
{
    internal partial class FakeFusionDeviceCollector : IDeviceCollector
    {
    }
}
