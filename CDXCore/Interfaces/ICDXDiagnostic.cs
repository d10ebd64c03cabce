using CDXCore.BaseClasses;

namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	A CDX v5 diagnostic routine object performs one or more checks for an
    /// 	issue that might affect the function of the computer.  This interface
    /// 	represents functionality shared between all diagnostic routines in the 
    /// 	Core Diagnostics Framework.
    /// </summary>
    /// <typeparam name="TOut">
    /// 	A class that inherits BaseClasses.BaseOutput that contains the parent telemetry of the diagnostic (the telemetry of the individual detections)
    /// </typeparam> 
    /// <typeparam name="TIn">
    /// 	The type of the optional input.
    /// </typeparam>
    public interface ICDXDiagnostic<TOut, TIn, TMetaData> where TOut : IDiagnosis
        where TIn : class
        where TMetaData : ITaskMetaData
    {
        /// <summary>
        /// 	The diagnostic object's MetaData, including the <see cref="BaseClasses.BaseDiagnosticResult"/>, message table, and bit values table.
        /// </summary>
        TMetaData MetaData { get; }

        /// <summary>
        /// 	Performs the diagnostics associated with the diagnostic, updates the ExecutionState property, and reports progress
        /// 	to the progress field every progressUpdateInterval iterations.
        /// </summary>
        /// <param name="cancellationToken">
        /// 	Allows the user to cancel the diagnostic, used in the callee as CancellationToken.IsCancellationRequested
        /// </param>
        /// <param name="progress">
        /// 	The IProgress&lt;int&gt; implementation type that the caller will use to display progress. 
        /// 	It should be the caller or the caller should pass new Progress&lt;int&gt;(delegate that can report progress), which allows the diagnostic to report change
        /// </param>
        /// <param name="input">
        /// 	Optional input.
        /// </param>
        /// <returns>
        /// 	A task (allows diagnostic to be awaited on) that represents the diagnostic process and that will return the diagnostic's result object.
        /// </returns>
        Task<TOut> DiagnoseAsync(CancellationToken cancellationToken, IProgress<int> progress, TIn input);
    }

    /// <summary>
    /// TOutput is not used in the signature; the result is always a BaseDiagnosticResult.
    /// </summary>
    public interface ICDXInteractiveDiagnostic<TInput, TOutput> 
    {
        /// <summary>
        /// The third argument is a user-interface callback of type TInput, not ordinary input data.
        /// </summary>
        Task<BaseDiagnosticResult> RunAsync(CancellationToken cancellationToken, IProgress<int> progress, TInput uiCallback);
    }

    /// <summary>
    /// Same shape as the interactive diagnostic, but it returns a solution result.
    /// </summary>
    public interface ICDXInteractiveSolution<TInput>
    {
        Task<BaseSolutionResult> RunAsync(CancellationToken cancellationToken, IProgress<int> progress, TInput uiCallback);
    }

    /// <summary>
    /// Unlike the interactive form, this takes no callback, so it must run without user prompts.
    /// </summary>
    public interface ICDXSolution
    {
        Task<BaseSolutionResult> RunAsync(CancellationToken cancellationToken, IProgress<int> progress);
    }
}
