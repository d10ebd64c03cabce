namespace CDXCore
{
    /// <summary>
    /// 	Enumerates the severity level of the return code.
    /// </summary>
    /// <remarks>
    /// 	These valuse are not yet in use.  They are here for backwards compatibility to the corresponding V4 enumeration.
    /// </remarks>
    public enum ReturnCodeSeverity
    {
        /// <summary>
        /// Members after Unused are implicit, so reordering them changes the numbers stored for
        /// backwards compatibility.
        /// </summary>
        Undefined = -1,

        /// <summary>
        /// 	No Severity
        /// </summary>
        Unused = 0,

        /// <summary>
        ///     Console messages only
        /// </summary>
        Console,
        
        /// <summary>
        ///     Tests passed, and no other message is necessary.
        /// </summary>
        Pass,
        
        /// <summary>
        ///     A test value
        /// </summary>
        Test,

        /// <summary>
        ///     An action was taken, but we want to be notified.
        /// </summary>
        Notify,

        /// <summary>
        ///     Debug message only
        /// </summary>
        Debug,

        /// <summary>
        ///  Reserved for future use
        /// </summary>
        Reserved,

        /// <summary>
        ///     The diagnostic failed and action should be taken.
        /// </summary>
        Warning,

        /// <summary>
        ///     The diagnostic process experienced a bug, and further research should be made.
        /// </summary>
        Error,

        /// <summary>
        ///  The diagnostic process experienced a fault that cannot be recovered from. 
        /// </summary>
        Critical
    }
}
