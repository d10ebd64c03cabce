using CDXCore;
using CDXCore.Interfaces;

namespace CDXCore.Samples.Utilities
{
    internal partial class FakeWin135EventWriter : IEventWriter
    {
    }
}
