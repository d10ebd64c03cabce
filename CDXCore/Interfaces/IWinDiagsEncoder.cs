using CDXCore.Util.WindiagEncoder;

namespace CDXCore.Interfaces
{
    /// <summary>
    /// Interface expressing methods used to encode/decode Pass ID and Warranty ID.
    /// </summary>
    public interface IWinDiagsEncoder
    {
        /// <summary>
        /// Gets device serial number
        /// </summary>
        /// <returns>task with serial number string result.</returns>
        Task<string> GetSerialNumberAsync();
        
        /// <summary>
        /// Gets BIOS born on date
        /// </summary>
        /// <returns>Task with BornOnDate value</returns>
        Task<DateTime> GetBornOnDateAsync();

        /// <summary>
        /// Encodes a given PassIDDecodedInformation object.
        /// </summary>
        /// <param name="decodedInformation">Object of Decoded Information class from WindiagEncoder.</param>
        /// <returns>Task with encoded result string.</returns>
        Task<string> EncodePassIdAsync(PassIDDecodedInformation decodedInformation);
        
        /// <summary>
        /// Encodes a given WarrantyIDDecodedInformation object.
        /// </summary>
        /// <param name="decodedInformation">Object of Decoded Information class from WindiagEncoder.</param>
        /// <returns>Task with encoded result string.</returns>
        Task<string> EncodeFailIdAsync(WarrantyIDDecodedInformation decodedInformation);
        
        /// <summary>
        /// Decodes a given Pass ID
        /// </summary>
        /// <param name="passID">Pass ID string.</param>
        /// <returns>Task with PassIDDecodedInformation object</returns>
        Task<PassIDDecodedInformation> DecodePassIdAsync(string passID);
        
        /// <summary>
        /// Decodes a given Warranty ID
        /// </summary>
        /// <param name="warrantyID">Warranty ID string.</param>
        /// <returns>Task with WarrantyIDDecodedInformation</returns>
        Task<WarrantyIDDecodedInformation> DecodeFailIdAsync(string warrantyID);
    }
}
