/*
 * Gives the same summary as SampleDiagnosis, but the response list may be null, in which case it
 * is treated as empty and gives NoIssuesDetected. OverallResult and OverallResultCode rescan the
 * list on each read, stop at the first IssueDetected response, and map only one task name and code
 * to a result code.
 */
using CDXCore.Interfaces;

namespace CDXCore.Samples.Diagnostics
{
    public class SampleStorageDiagnosis : IDiagnosis
    {
        private readonly IDictionary<ITaskMetaData, ITaskResponse> _taskResponses;
        private readonly StatusId _overallResult;
        public SampleStorageDiagnosis(IList<ITaskResponse>? taskResponses, ITaskMetaData metadata)
        {
            TaskResponses = taskResponses;
            DiagnosticMetaData = metadata;
        }
        public StatusId OverallResult { get { return IsIssueFound(); } }

        private int _resultCode = -1;

        /// <summary>
        /// The code stays -1 until a scan meets the mapped response. Once set, it is kept even if
        /// the caller's list changes later.
        /// </summary>
        public int OverallResultCode { get { IsIssueFound(); return _resultCode; } }
        public ITaskResponse? OverallDiagnosticResponse { get; }

        public ITaskMetaData DiagnosticMetaData { get; }

        public IList<ITaskResponse> TaskResponses { get; }

        private StatusId IsIssueFound()
        {
            // A null list is replaced by an empty one only for this scan; the TaskResponses
            // property itself still returns null.
            foreach (ITaskResponse item in TaskResponses ?? new List<ITaskResponse>())
            {
                if (item.StatusId == StatusId.IssueDetected)
                {
                    // return the first one found
                    if (item.TaskMetaData.TaskName == "Sample Interactive Task")
                    {
                        // As in SampleDiagnosis, the result code is set only for this exact name
                        // and code.
                        if (item.ResultCode == 123456789)
                        {
                            _resultCode = 808123456;
                        }
                    }
                    return StatusId.IssueDetected;

                }
            }

            return StatusId.NoIssuesDetected;
        }


    }

    public class SampleStorageDiagnosticMetaData : ITaskMetaData
    {
        public string TaskName => "Sample Diagnostic Task";

        public string TaskDescription => "A sample diagnostic task for demonstration purposes.";

        public Guid TaskGuid { get; } = Guid.NewGuid();

        public Version TaskVersion => new Version("1.0.0");
    }
}
