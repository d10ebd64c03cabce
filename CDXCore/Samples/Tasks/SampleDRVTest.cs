/*
 * Sample task that runs a native drive test against a device handle string and wraps its result in
 * a response. ExecuteAsync works synchronously and returns an already completed task.
 * SampleDRVMetaData and SampleDRVTestResponse are the metadata and response shapes for this kind
 * of test.
 */
using CDXCore.BaseClasses;
using CDXCore.Interfaces;

namespace CDXCore.Samples.Tasks
{
    /// <summary>
    /// Test DRV
    /// </summary>
    internal partial class SampleDRVTest : ICDXTask<object, SampleDRVTestResponse, ITaskMetaData>
    {
        readonly string _deviceHandleStr;
        private string _taskName = "Sample Hardware Test";
        private string _taskDescription = "A sample hardware test task for demonstration purposes.";
        /// <summary>
        /// Created once per task, so every MetaData read on this instance carries the same Guid
        /// even though a new TaskMetaData is built each time.
        /// </summary>
        private Guid _taskGuid = Guid.NewGuid();
        private Version _taskVersion = new Version("1.0.0");

        public SampleDRVTest(string driveHandleStr)
        {
            _deviceHandleStr = driveHandleStr;
        }

        public ITaskMetaData MetaData => new TaskMetaData(_taskName, _taskDescription, _taskGuid, _taskVersion);

        public Task<SampleDRVTestResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, object inputArgs)
        {
            // Only the empty string is rejected here. The comparison does not match null, which
            // reaches RunNativeDRVTest.
            if (_deviceHandleStr == string.Empty)
            {
                throw new ArgumentNullException(nameof(_deviceHandleStr), "Drive string cannot be null.");
            }

            progress.Report(0);
            var localDrvResult = RunNativeDRVTest(_deviceHandleStr);
            progress.Report(100);
            // The start time is set to two seconds before now rather than measured. Status
            // IssueFixed with code 20800012 is returned whatever the native test produced, and its
            // result travels only in StorageData.
            return Task.FromResult(new SampleDRVTestResponse(DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow, StatusId.IssueFixed, 20800012, "Sample hardware test run successfully", localDrvResult, MetaData));

        }
    }

    public class SampleDRVMetaData : ITaskMetaData
    {
        public string TaskName => "Sample Hardware Test";

        public string TaskDescription => "A sample hardware test task for demonstration purposes.";

        /// <summary>
        /// A new Guid is generated for each instance.
        /// </summary>
        public Guid TaskGuid { get; } = Guid.NewGuid();

        public Version TaskVersion => new Version("1.0.0");
    }

    public class SampleDRVTestResponse(DateTime start, DateTime stop, StatusId status, int resultCode, string resultDescription, object storageData, ITaskMetaData taskMetaData) : ITaskResponse
    {
        public DateTime StartTime { get; } = start;
        public DateTime EndTime { get; } = stop;
        public StatusId StatusId { get; } = status;
        public int ResultCode { get; } = resultCode;
        public string ResultDescription { get; } = resultDescription;
        public object StorageData { get; } = storageData;
        public ITaskMetaData TaskMetaData { get; } = taskMetaData;
    }

}
