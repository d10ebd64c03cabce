using CDXCore.BaseClasses;

namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	Describes an object that maps string return codes to Returncode values.
    /// </summary>
    public interface IReturnCodeMapper
    {
        /// <summary>
        /// 	Maps a string value to a ReturnCode object.
        /// </summary>
        /// <param name="returnCode">
        /// 	A string that represents a return code.
        /// </param>
        /// <returns>
        /// 	ReturnCode Object Instance
        /// </returns>
        ReturnCode MapReturnCode(string returnCode);
    }
}
