/*
 * Sample caller that runs the hardware diagnostic with a fake event writer, a fake device
 * collector and a native task factory, and reports whether it succeeded.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;
using CDXCore.Samples.Factories;
using CDXCore.Samples.Utilities;

namespace CDXCore.Samples.PartnerClient
{
    internal class SampleCaller
    {
        internal async Task<bool> RunCDXDiagnosticA()
        {
            bool result = false;

            IEventWriter eventWriter = new FakeWin135EventWriter();
            ISampleHardwareTaskFactory sampleHardwareTaskFactory = new SampleHardwareTaskFactory(SampleHardwareTaskFactory.TaskType.Native);
            IDeviceCollector deviceCollector = new FakeFusionDeviceCollector();

            CancellationTokenSource cts = new();
            CancellationToken token = cts.Token;

            // The progress handler discards every value.
            IProgress<int> progress = new Progress<int>(prog => { });

            SampleDiagnosis diagnosis = await new SampleHardwareDiagnostic(deviceCollector, eventWriter, sampleHardwareTaskFactory).DiagnoseAsync(token, progress, null!);

            // Gives true only when a diagnosis comes back and its overall result is Success. A
            // null diagnosis or any other status leaves false.
            if (diagnosis != null && diagnosis.OverallResult == StatusId.Success)
            {
                result = true;
            }

            return result;
        }
    }
}
