/*
 * Lists status values: Undefined is -1, NoIssuesDetected is 0, and each later member counts up by
 * one from there.
 */
namespace CDXCore
{
	/// <summary>
	/// 	Contains possible status values
	/// </summary>
    public enum StatusId
    {
        Undefined = -1,
        NoIssuesDetected = 0,
        IssueDetected,
        IssueFixed,
        IssueNotFixed,
        FixNotRun,
        DiagnosticNotRun,
        Success,
        Failure,
        Cancelled,
        Warning,
        Pass,
        /// <summary>
        /// Lower-case success is 11, a distinct value from Success at 6.
        /// </summary>
        success,
        userAbortedTest,
        userPausedTest,
        testError,
        Skipped,
        Failed,
        Error,
        ExecutionError,
        Completed,
        TimedOut,
        RuntimeError,
        Started,
        Default,
        Fail
    }
}
