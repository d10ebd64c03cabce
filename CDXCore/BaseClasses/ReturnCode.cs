using System;
using Newtonsoft.Json;

namespace CDXCore.BaseClasses;

/// <summary>
/// Carries one error code entry with its texts; every text argument defaults to empty.
/// </summary>
public class ReturnCode
{
    public string Code { get; set; }        // One-digit table number followed by four-digit error code.

    /// <summary>
    /// Returns -1 when Code is null, empty or cannot be parsed as an int, so -1 also stands for a
    /// code that is not numeric.
    /// </summary>
    public int CodeAsInt
    {
        get
        {
            int returnValue = -1;
            if (!string.IsNullOrEmpty(Code))
            {
                try {
                    returnValue = Convert.ToInt32(Code);
                }
                catch {
                    returnValue = -1;
                }
            }

            return returnValue;
        }
    }
    /// <summary>
    ///  How severe the problem is
    /// </summary>
    public string Severity { get; set; }    

    public string WinDiagsCode { get; set; }

    public string Description { get; set; } // Textual description of the error.

    public string Reason { get; set; }      // Human-readable explanation of error message.

    public string Action { get; set; }      // Human-readable text on how to deal with error.

    public ReturnCode(string errorCode, string winDiagsCode = "", string errorDescription = "", string errorReason = "", string errorAction = "", string severity = "")
    {
        Code = errorCode;
        Description = errorDescription;
        Reason = errorReason;
        Action = errorAction;
        WinDiagsCode = winDiagsCode;
        Severity = severity;
    } 
}
