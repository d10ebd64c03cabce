/*
 * Summarises a list of task responses as one diagnosis: IssueDetected if any response reports an
 * issue, otherwise NoIssuesDetected. OverallResult and OverallResultCode both rescan the list on
 * every read through IsIssueFound. That scan stops at the first issue and sets the result code
 * only for one specific task name and code. SampleDiagnosticMetaData supplies a fixed name,
 * description and version, plus a per-instance Guid.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Tasks;

namespace CDXCore.Samples.Diagnostics
{
    public class SampleDiagnosis : IDiagnosis
    {
        private readonly IList<ITaskResponse> _taskResponses;
        private readonly StatusId _overallResult;
        public ITaskResponse? _overallResponse;
        public SampleDiagnosis(IList<ITaskResponse>? taskResponses, ITaskMetaData diagMetaData)
        {
            // A null list is kept as empty, giving NoIssuesDetected.
            _taskResponses = taskResponses ?? new List<ITaskResponse>();
            TaskResponses = _taskResponses;
            DiagnosticMetaData = diagMetaData;
        }
        public StatusId OverallResult { get { return IsIssueFound(); } }

        /// <summary>
        /// Starts at -1 and is only ever set to 808123456, never reset, so once mapped it stays
        /// mapped for the life of this object.
        /// </summary>
        private int _resultCode = -1;

        /// <summary>
        /// IsIssueFound is called only for its effect on _resultCode. With no matching issue, the
        /// code stays -1.
        /// </summary>
        public int OverallResultCode { get { IsIssueFound(); return _resultCode; } }

        public ITaskResponse? OverallDiagnosticResponse { get { return _overallResponse; } }

        public ITaskMetaData DiagnosticMetaData { get; }

        public IList<ITaskResponse> TaskResponses { get; }

        private StatusId IsIssueFound()
        {
            foreach (ITaskResponse item in _taskResponses)
            {
                // For example, responses [NoIssuesDetected, IssueDetected] return IssueDetected at
                // the second item. Items after the first issue are never examined.
                if (item.StatusId == StatusId.IssueDetected)
                {
                    // return the first one found
                    if (item.TaskMetaData.TaskName == "Sample Interactive Task")
                    {
                        // OverallResultCode stays -1 unless this exact name and code are matched.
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

    public class SampleDiagnosticMetaData : ITaskMetaData
        {
            public string TaskName => "Sample Diagnostic Task";

            public string TaskDescription => "A sample diagnostic task for demonstration purposes.";

            /// <summary>
            /// A new Guid is generated for each instance.
            /// </summary>
            public Guid TaskGuid { get; } = Guid.NewGuid();

            public Version TaskVersion => new Version("1.0.0");
    }
}
