/*
 * Gives the sample battery diagnostic fixed task metadata: name, description, a constant GUID and
 * version 1.0.0.
 */
using CDXCore.BaseClasses;

namespace CDXCore.Samples.Diagnostics
{
    internal partial class SampleBatteryDiagnostic
    {
        public TaskMetaData MetaData { get; } = new TaskMetaData("Sample Battery Diagnostic",
            "A sample battery diagnostic for demonstration purposes.",
            new Guid("{6A0F3C52-3E1B-4D3C-9E0B-8C2B7F1D5A41}"), new Version("1.0.0"));
    }
}
