namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	The interface that defines the fields associated with (potentially multiple)
    /// 	anomaly detections and their detections
    /// </summary>
    public interface IDiagnosis
    {
        /// <summary>
        /// 	Diagnostic metadata.
        /// </summary>
		ITaskMetaData DiagnosticMetaData { get; }

        /// <summary>
        /// 	Responses of the individual tasks.
        /// </summary>
		IList<ITaskResponse> TaskResponses { get; }

		/// <summary>
		/// 	Overall response of the diagnostic.
		/// </summary>
		ITaskResponse OverallDiagnosticResponse { get; }

	}
}
