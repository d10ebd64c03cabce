namespace CDXCore
{
    /// <summary>
    /// 	Event ids of the log entries written while pass and failure IDs are built.
    /// </summary>
    public enum EventLogEntryCodes
    {
        UnknownError = 1000,
        SerialNumberCollected,
        retrievedBornOnDateFromHardware,
        FailureIdApplicationNameSet,
        FailureIdNotValid,
        FailureIdNotGenerated,
        CollectedFailureId,
        FailureIdCompleted,
        FailureIdPassVersionInfo,
        FailureIdCollected,
        FailureIdNotPassed,
        PassIdNotGenerated
    }
}
