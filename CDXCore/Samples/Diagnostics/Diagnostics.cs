using CDXCore.BaseClasses;
using CDXCore.Interfaces;

namespace CDXCore.Samples.Diagnostics
{
    #region Sample Task Factories

    /// <summary>
    /// Returns the instance of an CDXDiagnostic<TOut, TIn, TMetaData> type that will
    /// perform a set of diagnostics based on the storage device type and presence of an OS.
    /// </summary>
    public interface ISampleStorageTaskFactory
    {
        /// <param name="device">The storage device to run diagnostics against.</param>
        /// <returns>The storage diagnostics depending if a device has an OS.</returns>
        ICDXTask<object, ITaskResponse, ITaskMetaData> GetTask(StorageDevice device);
    }

    /// <summary>
    /// Same signature as the storage factory, so both are interchangeable to a caller that takes a
    /// StorageDevice.
    /// </summary>
    public interface ISampleHardwareTaskFactory
    {
        /// <summary>
        /// The object input type lets one host pass any input class to the returned task.
        /// </summary>
        ICDXTask<object, ITaskResponse, ITaskMetaData> GetTask(StorageDevice device);
    }

    /// <summary>
    /// Provides methods to get additional input from the user about tasks they may want to run.
    /// </summary>
    internal interface IGetAddtionalTasks
    {
        /// <summary>
        /// Gets feedback via prompting the user about what they would like to do if more input is required and return input fro user.
        /// </summary>
        /// <param name="prompt">Displayed to end user to gain feedback, describes what the input is being requested for.</param>
        Task<IList<string>> VerifyUserWantsToRunTasks(string prompt);
    }
    #endregion
}
