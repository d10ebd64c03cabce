namespace CDXCore
{
	/// <summary>
	/// 	Represents possible execution state values.
	/// </summary>
	public enum ExcecutionState
    {
        /// <summary>
        /// Undefined sits below NotStarted, so a default-initialized field reads as NotStarted
        /// rather than Undefined.
        /// </summary>
        Undefined = -1,

        /// <summary>
        /// 	Diagnostic has not been started.
        /// </summary>
		NotStarted = 0,

        /// <summary>
        /// 	Diagnostic is currently executing.
        /// </summary>
		Running,

        /// <summary>
        /// 	Diagnostic is complete.
        /// </summary>
		Completed,

        /// <summary>
        /// 	Diagnostic has failed.
        /// </summary>
		Failed,

        /// <summary>
        /// 	Diagnostic has been cancelled by user.
        /// </summary>
		Cancelled,

        /// <summary>
        /// 	Diagnostic aborted due to issue in Check Status method.
        /// </summary>
		Aborted,
		Paused,
		Faulted,
		Skipped,
		COMPLETE,
		CANCELLED,
		ERROR,
		EXECUTING
    }
}
