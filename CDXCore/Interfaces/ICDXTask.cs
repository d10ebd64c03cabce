using CDXCore.BaseClasses;

namespace CDXCore.Interfaces
{
    //INTERFACES IN THIS FILE
    //1. ICDXTask
    /// <summary>
    /// 	A CDX task has a metadata object, and can be executed.  This interface allows reusing functionality so that all tasks can be executed by
    /// 	the same host with the same inputs.
    /// </summary>
    /// <typeparam name="TMetaData">
    /// 	The metadata associated with the task.  Necessary for the Execute protocol invoked by the GUI.
    /// </typeparam>
    public interface ICDXTask<TInput, TOutput, TMetaData>
        where TInput : class
        where TOutput : ITaskResponse
        where TMetaData : ITaskMetaData
    {
        /// <summary>
        /// 	The task object's MetaData, including the message table, and bit values table.
        /// </summary>
        TMetaData MetaData { get; }

        /// <summary>
        /// 	Performs the task, updates the ExecutionState property, and reports progress
        /// 	to the progress field every progressUpdateInterval iterations.  This method runs when the TaskHost object calls Execute()
        /// </summary>
        /// <param name="cancellationToken">
        /// 	Allows the user to cancel the task, used in the callee as CancellationToken.IsCancellationRequested
        /// </param>
        /// <param name="progress">
        /// 	The IProgress&lt;int&gt; implementation type that the caller will use to display progress.  It should be the caller or the caller should pass
        /// 	new Progress&lt;int&gt;(delegate that can report progress), which allows the task to report change
        /// </param>
        /// <param name="inputArgs">
        /// 	A class of a specific event type for this task that inherits from BaseTaskEventArgs.
        /// </param>
        /// <returns>
        /// 	A task (allows task to be awaited on) that represents the task process and that will return the task's result object.
        /// </returns>
        /// <remarks>
        /// 	Task is the result object of the task - the task object cannot be returned because of how it is used in the GUI
        /// </remarks>
        Task<TOutput> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, TInput inputArgs);
    }
}
