namespace CDXCore.PowerTransitionDetection
{
    /// <summary>
    /// IDisposable, so the owner must dispose it when the diagnostic ends.
    /// </summary>
    public interface IPowerStateMonitor : IDisposable
    {
        /// <summary>
        /// Holds until Reset is called.
        /// </summary>
        bool WasTransitionDetected { get; }

        /// <summary>
        /// UTC times, so compare them only with other UTC values.
        /// </summary>
        DateTime SuspendedAtUtc { get; }

        DateTime ResumedAtUtc { get; }

        /// <summary>
        /// Reset the monitor's state so it can detect transitions after a test restart.
        /// Should be the first thing a diagnostic calls in its DiagnoseAsync().
        /// </summary>
        void Reset();

        /// <summary>
        /// The monitor will call Cancel() on the token source if a transition is detected.
        /// </summary>
        void LinkCancellationSource(CancellationTokenSource cts);
    }
}
