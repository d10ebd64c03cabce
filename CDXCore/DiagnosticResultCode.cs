namespace CDXCore
{
    /// <summary>
    /// 	Enumerated Detections
    /// </summary>
    public enum DiagnosticResultCode
    {
        /// <summary>
        /// Numbering is sparse, so persisted values must not be recomputed by position.
        /// </summary>
        Undefined = -1,
        FusionNotRunning = 1,
        FusionTooOld = 6,
    }
}
