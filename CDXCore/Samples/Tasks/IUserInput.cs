namespace CDXCore.Samples.Tasks
{
    /// <summary>
    /// Providing an interface, so the user tasks do not depend on any specific kind of console of GUI diagnostics host.
    /// </summary>
    public interface IUserInput
    {
        /// <summary>
        /// Provides a message to the Diagnostics host console to prompt the user to 
        /// enter "yes" or "no" for a start of the diagnostics task.
        /// </summary>
        Task<string> GetStartInputAsync(string prompt);

        /// <summary>
        /// Provides a message to the Diagnostics host console to prompt the user to 
        /// enter "yes" or "no" for continuation of the diagnostics task.
        /// </summary>
        Task<string> GetContinueInputAsync(string prompt);

        /// <summary>
        /// Provides a message to the Diagnostics host console to prompt the user to 
        /// enter "yes" or "no" for continuation of the diagnostics task.
        /// </summary>
        Task<string> GetFinalInputAsync(string prompt);
    }
}
