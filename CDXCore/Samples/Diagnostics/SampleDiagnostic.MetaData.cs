/*
 * Gives the sample diagnostic one metadata object, created with each instance.
 */
namespace CDXCore.Samples.Diagnostics
{
    internal partial class SampleDiagnostic
    {
        public SampleDiagnosticMetaData MetaData { get; } = new SampleDiagnosticMetaData();
    }
}
