/*
 * Builds pass and failure identifiers for a diagnostic run. It first gets the device serial number
 * and born-on date from an encoder. It then hands these, together with the run's end date, an
 * error code and a test type chosen by calling application, to the encoder's failure and pass ID
 * methods. PopulateIDs drives every step in a fixed order, because the failure ID reads the serial
 * number and date collected just before it. PassID and FailID stay null until that run sets them,
 * and each becomes an empty string if building or encoding it throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using CDXCore.Interfaces;

namespace CDXCore.BaseClasses
{
    public class DiagnosticID
    {
        /// <summary>
        /// Fail-side test type numbers, picked per calling application through WarrantyIdDiagsType;
        /// 99 is the fallback for an application missing from that table.
        /// </summary>
        private static int VERSION_INFO_NUMBER_DEVICECHECK_FAILID = 53;
        private static int VERSION_INFO_NUMBER_TPACLIENT_FAILID = 63;        //3fh
        private static int VERSION_INFO_NUMBER_CDXTESTER_FAILID = 73;        //49h
        private static int VERSION_INFO_NUMBER_TESTING_FAILID = 99;        //63h - error
        private static int VERSION_INFO_NUMBER_HP_PC_HARDWARE_DIAGNOSTICS_WINDOWS_FAILID = 13;
        /// <summary>
        /// Pass-side test types are held as strings because the pass ID input takes its test type
        /// as text; "98" is the fallback for an unlisted application.
        /// </summary>
        private static string VERSION_INFO_NUMBER_DEVICECHECK_PASSID = "16";
        private static string VERSION_INFO_NUMBER_TPACLIENT_PASSID = "17";        //0x11
        private static string VERSION_INFO_NUMBER_CDXTESTER_PASSID = "18";        //0x12
        private static string VERSION_INFO_NUMBER_TESTING_PASSID = "98";       //0x62 - error
        private static string VERSION_INFO_NUMBER_HP_PC_HARDWARE_DIAGNOSTICS_WINDOWS_PASSID = "14";

        private readonly ILogger _logger;
        private readonly ITaskResponse _taskResponse;
        /// <summary>
        /// Captured once as text when the object is built; PopulatePassID parses it back to an int,
        /// so later changes to the task's result code are not seen.
        /// </summary>
        readonly string _returnCode;
        DateTime _warrantyStartDate;
        string _serialNumber;
        string? _applicationName;
        /// <summary>
        /// Carries the hex WinDiags code that PopulateFailureID turns into the failure ID's error
        /// number.
        /// </summary>
        ReturnCode _errorCode;
        readonly IWinDiagsEncoder _winDiagsEncoder;
        readonly WinDiagsVersionInfo _winDiagsTestInfo;
        private readonly IAppMetaData _appMetaData;

        private string _failureId;
        private string _passId;
        public string PassID
        {
            get
            {
                return _passId;
            }
        }
        public string FailID
        {
            get
            {
                return _failureId;
            }
        }

        /// <summary>
        /// Set only by GetApplicationInfo, and left null when the version lookup there throws.
        /// </summary>
        public FileVersionInfo? CallingAppInfo { get; private set; }

        /// <summary>
        /// Uses the default case-sensitive comparer, so an application name differing only in
        /// letter case falls through to the unknown pass type.
        /// </summary>
        private Dictionary<string, string> PassIdDiagsType = new()
        {
            {"HPDeviceCheck.exe", VERSION_INFO_NUMBER_DEVICECHECK_PASSID },
            {"TouchpointAnalyticsClient.exe", VERSION_INFO_NUMBER_TPACLIENT_PASSID },
            {"TouchpointAnalyticsClientService.exe", VERSION_INFO_NUMBER_TPACLIENT_PASSID },
            {"CDXTester.exe", VERSION_INFO_NUMBER_CDXTESTER_PASSID },
            {"CDXTesterNetCore.dll", VERSION_INFO_NUMBER_CDXTESTER_PASSID },
            {"CDXTester.dll", VERSION_INFO_NUMBER_CDXTESTER_PASSID },
            {"HpHwDiagA.dll", VERSION_INFO_NUMBER_HP_PC_HARDWARE_DIAGNOSTICS_WINDOWS_PASSID }
        };

        /// <summary>
        /// Has no entries for CDXTesterNetCore.dll or CDXTester.dll, so those applications get pass
        /// type "18" but fail type 99.
        /// </summary>
        private Dictionary<string, int> WarrantyIdDiagsType = new()
        {
            {"HPDeviceCheck.exe", VERSION_INFO_NUMBER_DEVICECHECK_FAILID },
            {"TouchpointAnalyticsClient.exe", VERSION_INFO_NUMBER_TPACLIENT_FAILID },
            {"TouchpointAnalyticsClientService.exe", VERSION_INFO_NUMBER_TPACLIENT_FAILID },
            {"CDXTester.exe", VERSION_INFO_NUMBER_CDXTESTER_FAILID },
            {"HpHwDiagA.dll", VERSION_INFO_NUMBER_HP_PC_HARDWARE_DIAGNOSTICS_WINDOWS_FAILID }
        };

        /// <summary>
        /// Supplied by the caller and copied unchanged into the pass ID; neither field is checked
        /// here.
        /// </summary>
        public struct WinDiagsVersionInfo
        {
            public int TestId;
            public int TestType;
        }

        /// <summary>
        /// Takes every input up front and does no I/O; the IDs are only produced later by
        /// PopulateIDs.
        /// </summary>
        public DiagnosticID(ILoggerFactory loggerFactory, ITaskResponse taskResponse, ReturnCode code, IWinDiagsEncoder winDiagsEncoder, WinDiagsVersionInfo winDiagsVersionInfo, IAppMetaData appMetaData)
        {
            this._logger = loggerFactory.CreateLogger<DiagnosticID>();
            this._taskResponse = taskResponse;
            this._returnCode = this._taskResponse.ResultCode.ToString();
            this._errorCode = code;
            this._winDiagsEncoder = winDiagsEncoder;
            this._winDiagsTestInfo = winDiagsVersionInfo;
            this._appMetaData = appMetaData;
        }

        /// <summary>
        /// Same setup as the other constructor, but it wraps a different logger type so the rest of
        /// the class can log through ILogger.
        /// </summary>
        public DiagnosticID(HP.Vision.Utils.Logging.ILogger logger, ITaskResponse taskResponse, ReturnCode code, IWinDiagsEncoder winDiagsEncoder, WinDiagsVersionInfo winDiagsVersionInfo, IAppMetaData appMetaData)
        {
            this._logger = new VisionLoggerWrapper(logger);
            this._taskResponse = taskResponse;
            this._returnCode = this._taskResponse.ResultCode.ToString();
            this._errorCode = code;
            this._winDiagsEncoder = winDiagsEncoder;
            this._winDiagsTestInfo = winDiagsVersionInfo;
            this._appMetaData = appMetaData;
        }

        /// <summary>
        /// Returns false only when an exception escapes a step. Encoding errors are caught inside
        /// the two Populate methods, so they still return true with an empty or unset ID.
        /// </summary>
        public async Task<bool> PopulateIDs()
        {
            try
            {
                await GetSerialNumber();
                await GetWarrantyStartDate();
                await PopulateFailureID();
                await PopulatePassID(_winDiagsTestInfo);
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdCompleted, "Completed PopulatePassOrFailId");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError((int)EventLogEntryCodes.UnknownError, "Error in " + MethodBase.GetCurrentMethod().Name + ": " + e.Message);
                return false;
            }
        }

        private async Task GetSerialNumber()
        {
            // Only an empty string is replaced; a null serial number passes through unchanged into
            // the failure ID input.
            _serialNumber = await _winDiagsEncoder.GetSerialNumberAsync();
            if (_serialNumber == string.Empty)
            {
                _serialNumber = "unknown";
            }
            _logger.LogDebug((int)EventLogEntryCodes.SerialNumberCollected, "Serial Number collection completed.");
        }

        private async Task GetWarrantyStartDate()
        {
            _warrantyStartDate = await _winDiagsEncoder.GetBornOnDateAsync();
            _logger.LogDebug((int)EventLogEntryCodes.retrievedBornOnDateFromHardware, "Born on Date:" + _warrantyStartDate.ToShortDateString());
        }

        private async Task PopulateFailureID()
        {
            int errorCode = -1;
            try
            {
                // Reads the code as hex: "1A3" becomes 419. On a parse failure errorCode stays -1,
                // and the range check below then stops the failure ID.
                errorCode = Int32.Parse(_errorCode.WinDiagsCode, NumberStyles.HexNumber); // convert hex code to int code
            }
            catch
            {
                _logger.LogDebug(errorCode, "Unable to parse WinDiags code for " + _errorCode.WinDiagsCode);
            }

            int testType = -1;

            // Accepts 0 through 4095. For example, hex "FFF" (4095) passes, while "1000" (4096) or
            // an unparsed -1 returns early and leaves _failureId unset rather than empty.
            if (errorCode > 0x0FFF || errorCode < 0x000)
            {
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdNotValid, $"Return Code for FailureID:{errorCode} is not valid in error code range");
                return;
            }

            // The test type follows the calling application's name; for example, "CDXTester.exe"
            // gives 73.
            if (WarrantyIdDiagsType.ContainsKey(_appMetaData.Application))       // discovery
            {
                testType = WarrantyIdDiagsType[_appMetaData.Application];
            }
            else
            {
                testType = VERSION_INFO_NUMBER_TESTING_FAILID;   // Unknown
            }

            try
            {
                WarrantyIDDecodedInformation inputInformation = new WarrantyIDDecodedInformation(_serialNumber,   // CpuId
                                                                                      errorCode,
                                                                                      _warrantyStartDate.Year,
                                                                                      _warrantyStartDate.Month,
                                                                                      _warrantyStartDate.Day,
                                                                                      _taskResponse.EndTime.Year,
                                                                                      _taskResponse.EndTime.Month,
                                                                                      _taskResponse.EndTime.Day,
                                                                                      testType);
                _failureId = await _winDiagsEncoder.EncodeFailIdAsync(inputInformation);
                // Strips NUL padding from both ends of the encoder's output, so a fixed-size
                // buffer result becomes a plain string.
                _failureId = _failureId.Trim('\0');
                _logger.LogDebug((int)EventLogEntryCodes.CollectedFailureId, $"Failure ID: {_failureId}");
            }
            catch (Exception e)
            {
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdNotGenerated, "Error generating Failure ID: " + e.ToString());
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdNotGenerated, $"Setting failure ID to empty string.");
                // An empty string marks a failed attempt, unlike the unset value left by the early
                // return above.
                _failureId = string.Empty;
            }
        }

        private async Task PopulatePassID(WinDiagsVersionInfo info)
        {
            int errorCode = -1;

            try
            {
                // A non-numeric result code leaves _passId unset and yields no pass ID.
                if (!int.TryParse(_returnCode, out errorCode))
                {
                    _logger.LogDebug((int)EventLogEntryCodes.PassIdNotGenerated, $"PopulatePassID - Return Code:{_returnCode}, will not parse");
                    return;
                }

                // Warning severity and above means the test failed; -1 from a code that is not
                // nine digits also passes this check.
                if (GetSeverityFromReturnCode(errorCode) < (int)ReturnCodeSeverity.Warning)  // We don't want a pass ID if the test fails.
                {
                    // Only reached for a severity below Warning, so a failing run never gets a
                    // pass ID and keeps whatever _passId already held.
                    string testType = "-1";
                    if (PassIdDiagsType.ContainsKey(_appMetaData.Application))       // discovery
                    {
                        testType = PassIdDiagsType[_appMetaData.Application];
                    }
                    else
                    {
                        testType = VERSION_INFO_NUMBER_TESTING_PASSID;   // Unknown
                    }

                    _logger.LogDebug((int)EventLogEntryCodes.FailureIdPassVersionInfo, string.Format("Pass Id Test Type & ID: {0},{1}", info.TestType, info.TestId));
                    // Combines the completion date with the caller's test ID and type, the
                    // application version text and the pass-side test type.
                    PassIDDecodedInformation inputInformation = new PassIDDecodedInformation(_taskResponse.EndTime.Year,    // time test completed
                                                                                      _taskResponse.EndTime.Month,   // same as ^
                                                                                      _taskResponse.EndTime.Day,     // same as ^
                                                                                      info.TestId,						 // Specified by requestor
                                                                                      info.TestType,                     // Specified by requestor
                                                                                      _appMetaData.Version.ToString(),     // System.Version (this part is up to the server team how they want to interpret it), versions can be between 1-99
                                                                                      testType);
                    _passId = await _winDiagsEncoder.EncodePassIdAsync(inputInformation);
                    // The same NUL trimming as the failure ID, for the same fixed-size output.
                    _passId = _passId.Trim('\0');
                    _logger.LogTrace((int)EventLogEntryCodes.FailureIdCollected, string.Format("Pass ID: {0}", _passId));                    
                }
            }
            catch (Exception e)
            {
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdNotPassed, "Error generating Pass ID: " + e.ToString());
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdNotPassed, $"Setting passID to empty string.");
                // Also covers a throw from _appMetaData.Version.ToString() or from building the
                // input, not only from the encoder.
                _passId = string.Empty;
            }
        }

        private int GetSeverityFromReturnCode(int code)
        {
            string codeStr = code.ToString();
            // Only nine-digit codes carry a severity; anything shorter or longer, and any negative
            // code, returns -1, which counts as a pass below.
            if (codeStr.Length != 9 || code < 0)
            {
                return -1;
            }

            // The leading digit is the severity: 312345678 gives "3", which becomes 3.
            return Convert.ToInt32(codeStr.Substring(0, 1));
        }

        /// <summary>
        /// Sets CallingAppInfo and _applicationName from the command path; any throw from the
        /// version lookup skips the name parsing.
        /// </summary>
        private void GetApplicationInfo()
        {
            try
            {
                this.CallingAppInfo = FileVersionInfo.GetVersionInfo(_appMetaData.Command);

                // Obtain the file name and only the filename
                int index = _appMetaData.Command.LastIndexOf("\\");
                if (index != -1)
                {
                    // Keeps the text after the last backslash: "C:\Tools\app.exe" has its last
                    // backslash at index 8, so the name is "app.exe". A path that uses only
                    // forward slashes ends up as "unknown".
                    _applicationName = _appMetaData.Command.Substring(index + 1, _appMetaData.Command.Length - index - 1);
                }
                else
                {
                    _applicationName = "unknown";
                }
                _logger.LogDebug((int)EventLogEntryCodes.FailureIdApplicationNameSet, "Setting application name to:" + _applicationName);
            }
            catch
            {
                // Capitalised differently from the no-backslash case, so the two outcomes can be
                // told apart in the log and the field.
                _applicationName = "Unknown";
            }
        }
    }
}
