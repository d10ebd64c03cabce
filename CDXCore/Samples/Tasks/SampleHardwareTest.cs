/*
 * Sample hardware task that simulates a two-second stress run on a supported device. ExecuteAsync
 * checks the device name against the metadata's supported list. It then either blocks through two
 * one-second delays while reporting 0, 50 and 100 percent, or returns a not-run response at once.
 */
using CDXCore.Interfaces;
using CDXCore.BaseClasses;
using System.Threading.Tasks;

namespace CDXCore.Samples.Tasks
{
    /// <summary>
    /// Hardware tests are used to stress the underlying hardware. For example a CPU Stress test or a Memory test
    /// </summary>
    public class SampleHardwareTest : ICDXTask<object, SampleHardwareTestResponse, SampleHardwareTestMetaData>
    {
        readonly IDevice _device;

        public SampleHardwareTest(IDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Leaves _device null, so calling ExecuteAsync on an instance built this way throws
        /// ArgumentNullException.
        /// </summary>
        public SampleHardwareTest()
        {
        }

        /// <summary>
        /// Builds a new metadata object on each read, and each one generates its own TaskGuid, so
        /// two reads give different Guids.
        /// </summary>
        public SampleHardwareTestMetaData MetaData => new SampleHardwareTestMetaData();

        public Task<SampleHardwareTestResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, object inputArgs)
        {
            if (_device == null)
            {
                throw new ArgumentNullException(nameof(_device), "Device cannot be null.");
            }

            // The match is exact and case-sensitive: "SampleDevice1" runs the test, while
            // "sampledevice1" gets the not-run response.
            if (MetaData.SupportedDevices.Contains(_device.Name))
            {
                progress.Report(0);

                // Waiting blocks the calling thread, so the returned task is already complete.
                // Cancelling the token ends the wait by throwing instead of returning a response.
                Task.Delay(1000, cancellationToken).Wait(cancellationToken);
                progress.Report(50);

                Task.Delay(1000, cancellationToken).Wait(cancellationToken);
                progress.Report(100);

                return Task.FromResult(new SampleHardwareTestResponse(DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow, StatusId.IssueFixed, 20800012, "Sample hardware test run successfully", MetaData));
            }

            // Unsupported devices get DiagnosticNotRun with code -1 and a start time one second
            // back.
            return Task.FromResult(new SampleHardwareTestResponse(DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow, StatusId.DiagnosticNotRun, -1, "Device not supported.", MetaData));
        }
    }

    public class SampleHardwareTestMetaData : ITaskMetaData
    {
        public string TaskName => "Sample Hardware Test";

        public string TaskDescription => "A sample hardware test task for demonstration purposes.";

        /// <summary>
        /// A new Guid is generated for each instance.
        /// </summary>
        public Guid TaskGuid { get; } = Guid.NewGuid();

        public Version TaskVersion => new Version("1.0.0");

        public IEnumerable<string> SupportedDevices => new List<string> { "SampleDevice1", "SampleDevice2" };
    }

    public class SampleHardwareTestResponse(DateTime start, DateTime stop, StatusId status, int resultCode, string resultDescription, ITaskMetaData metaData) : ITaskResponse
    {
        public DateTime StartTime { get; } = start;
        public DateTime EndTime { get; } = stop;
        public StatusId StatusId { get; } = status;
        public int ResultCode { get; } = resultCode;
        public string ResultDescription { get; } = resultDescription;
        public ITaskMetaData TaskMetaData { get; } = metaData;
    }

}
