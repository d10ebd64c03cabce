/*
 * Runs a ROM test for one network adapter by calling a native library and turning its JSON reply
 * into a ROMTaskResponse. ExecuteAsync serializes the device index, MAC address and MAC expression
 * to JSON. It runs the blocking native call on a pool thread and passes it a progress delegate and
 * the address of a pinned one-byte flag, which the cancellation token sets to 1. The returned
 * UTF-16 string is parsed for returnCode, returnMessage, state and progress, and these decide
 * success and the StatusId. Setup, native-call and parse failures each end in a fixed failure
 * result rather than an exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;
using HP.Vision.Utils.Logging;

namespace CyteNex
{
    /// <summary>
    /// Identity reported for the wired ROM task. NativeROMTask.MetaData returns it every time,
    /// while ExecuteAsync chooses either this or the wireless ROM variant for each device.
    /// </summary>
    public class NICWiredROMTaskMetaData : ITaskMetaData
    {
        public string TaskName { get; } = "WiredROMTask";
        public string TaskDescription { get; } = "Executes Native NIC Wired ROM Test on a NIC Device.";
        public Guid TaskGuid { get; } = System.Guid.Parse("{37262ECB-73A4-43A4-84F0-67D1AD1876CD}");

        /// <summary>
        /// Falls back to 1.0.0 when the executing assembly carries no version.
        /// </summary>
        public Version TaskVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }

    public class NativeROMTask : ICDXTask<ROMTestInput, ROMTaskResponse, ITaskMetaData>
    {
        private readonly ILogger _logger;
        private readonly NICDeviceInfo _nicTaskInput;

        /// <summary>
        /// Builds a new instance on every read, so two reads never return the same object.
        /// </summary>
        public ITaskMetaData MetaData => new NICWiredROMTaskMetaData();

        /// <summary>
        /// StdCall delegate type handed to native code, which calls it with progress values that
        /// are forwarded to the caller's IProgress.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// Takes the JSON input as a UTF-16 string, the progress callback and the address of a
        /// one-byte cancel flag. It returns a pointer to a UTF-16 JSON result string, which
        /// ExecuteAsync reads with PtrToStringUni.
        /// </summary>
        [DllImport("HPCDXTestsNIC.dll", EntryPoint = "NativeROMTestFunc", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr NativeROMTestFunc(string jsonInput, ProgressCallback nicProgCallback, IntPtr cancelFlag);

        public NativeROMTask(ILogger logger, NICDeviceInfo nicTaskInput)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nicTaskInput = nicTaskInput ?? throw new ArgumentNullException(nameof(nicTaskInput));
        }

        /// <summary>
        /// Setup, native-call and parse failures are all caught, and each path sets returnCode,
        /// returnMessage, statusId and result before the single return at the end.
        /// </summary>
        public async Task<ROMTaskResponse> ExecuteAsync(System.Threading.CancellationToken cancellationToken, IProgress<int> progress, ROMTestInput romInput)
        {
            _logger.Normal(0, $"NICROMTest - Enter to ExecuteAsync ");

            // Initialize variables to default vales 
            DateTime startTime = DateTime.UtcNow;
            // Both times start at the call time so the response carries real values even when
            // setup fails. endTime keeps this value if the outer catch runs before the native call
            // returns.
            DateTime endTime = DateTime.UtcNow;
            StatusId statusId = StatusId.Failed; // Default value

            int returnCode = -1; // Default value
            string returnMessage = "Unknown";
            NICResult result = new NICResult();
            int nicDevIndexNumber = _nicTaskInput.DeviceIndexNumber;

            // Initialize Response.MetaData with nic Information of the device under test
            ITaskMetaData responseTaskMetaData;
            // The device's Type string is compared with the enum name, so any other Type value,
            // including null, selects the wireless ROM metadata.
            if (_nicTaskInput.Type == DeviceType.NICWired.ToString())
            {
                responseTaskMetaData = new NICWiredROMTaskMetaData();
            }
            else
            {
                responseTaskMetaData = new NICWirelessROMTaskMetaData();
            }

            // The property names of this anonymous object become the JSON keys that the native
            // side receives.
            var nicInput = new
            {
                DeviceIndexNumber = _nicTaskInput.DeviceIndexNumber,
                MACAddress = _nicTaskInput.MACAddress,
                MACAddressExpression = romInput.MACAddressExpression,
            };

            // Serialize Nic device index number and MAC address to Native CPP Input
            string jsonInput = string.Empty;
            try
            {
                jsonInput = System.Text.Json.JsonSerializer.Serialize(nicInput);
            }
            catch (Exception ex)
            {
                // On failure jsonInput stays empty, and the native call below still runs with it.
                _logger.Error(0, $"NICROMTest - JsonSerializer Failed with error  : {ex.Message}");
            }

            _logger.Normal(0, $"NICROMTest - NIC Device IndexNUmber : {nicDevIndexNumber}Native C++ input : {jsonInput}");
            // Call native C++ function with input and capture return code
            try
            {
                _logger.Normal(0, $"NICROMTest - NIC ROM Test started executing ");
                startTime = DateTime.UtcNow;
                _logger.Normal(0, $"NICROMTest - Start Time of the test : {startTime}");

                // Forwards each native progress value unchanged; with a null progress it does
                // nothing.
                ProgressCallback nicProgCallback = p =>
                {
                    // Call the C# progress action with the progress value
                    progress?.Report(p);
                };

                _logger.Normal(0, $"NICROMTest - No issue still progress call back");

                // Pin the delegate so it can't be garbage collected while native code may call it
                var delegateHandle = GCHandle.Alloc(nicProgCallback);

                string final = string.Empty;

                // Pin a one-byte cancel flag
                byte cancelByte = 0;
                // GCHandle.Alloc boxes the byte and pins the box; cancelFlag is the box's address,
                // which the registration writes to and the native code is handed.
                var bufferHandle = GCHandle.Alloc(cancelByte, GCHandleType.Pinned);
                IntPtr cancelFlag = bufferHandle.AddrOfPinnedObject();

                // Register cancellation callback
                CancellationTokenRegistration registration = default;

                _logger.Normal(0, $"NICROMTest - No issue still memory pined");
                try
                {
                    // If the token is already cancelled, Register runs the callback at once, so
                    // the flag is 1 before the native call starts.
                    registration = cancellationToken.Register(() =>
                    {
                        Marshal.WriteByte(cancelFlag, 0, 1);
                    });

                    // Task.Run keeps the blocking native call off the caller's thread. A zero
                    // pointer makes PtrToStringUni return null, which becomes an empty string;
                    // parsing that fails into the parse catch below with code 777995826.
                    final = await Task.Run(() => Marshal.PtrToStringUni(NativeROMTestFunc(jsonInput, nicProgCallback, cancelFlag)) ?? string.Empty);
                    _logger.Normal(0, $"NICROMTest - Test Executed, Result from Native C++ dll : {final}");
                }
                catch (Exception ex)
                {
                    // A load or call failure is passed on and reported as not able to start.
                    _logger.Error(0, $"NICROMTest - Test Execution Failed, not able to run/load native c++ dll  with exception : {ex.Message}");
                    throw;
                }
                finally
                {
                    // Clean up
                    registration.Dispose(); // Unregister the callback
                    // The registration is disposed before the flag's handle is freed, so the
                    // cancel callback stops writing to that address before its memory is released.
                    if (bufferHandle.IsAllocated)
                        bufferHandle.Free();
                    if (delegateHandle.IsAllocated)
                        delegateHandle.Free();
                }

                // Reached only when the native call returned, so the logged start and end times
                // bracket just the native call.
                endTime = DateTime.UtcNow;
                _logger.Normal(0, $"NICROMTest - End Time of the test : {endTime}");

                // Parse JSON result and safely assign values
                try
                {

                    // An empty or malformed result throws here and lands in the catch below.
                    using var nativeDocument = System.Text.Json.JsonDocument.Parse(final);
                    var nativeResult = nativeDocument.RootElement;

                    // A missing returnCode, a non-numeric kind or a string that isn't an int
                    // leaves -1. For example, "42" gives 42 and true gives -1, while a number that
                    // isn't an Int32, such as 1.5, throws and goes to the parse catch.
                    if (nativeResult.TryGetProperty("returnCode", out var returnCodeProp))
                    {
                        if (returnCodeProp.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            returnCode = returnCodeProp.GetInt32();
                        }
                        else if (returnCodeProp.ValueKind == System.Text.Json.JsonValueKind.String &&
                                 int.TryParse(returnCodeProp.GetString(), out int parsedCode))
                        {
                            returnCode = parsedCode;
                        }
                        else
                        {
                            returnCode = -1;
                        }
                    } else
                    {
                        returnCode = -1;
                    }
                    _logger.Normal(0, $"NICROMTest - Test Result/Return Code : {returnCode}");

                    // returnMessage must be a JSON string or null; any other kind makes GetString
                    // throw and the parse catch takes over.
                    returnMessage = nativeResult.TryGetProperty("returnMessage", out var messageProp)
                        ? messageProp.GetString() ?? string.Empty
                        : string.Empty;

                    string parsedState = nativeResult.TryGetProperty("state", out var stateProp)
                        ? stateProp.GetString() ?? "UNKNOWN"
                        : "UNKNOWN";

                    // A progress value that isn't an Int32 number makes GetInt32 throw, which
                    // sends the whole result to the parse catch.
                    int parsedProgress = nativeResult.TryGetProperty("progress", out var progVal)
                        ? progVal.GetInt32()
                        : 0;

                    // Success depends on returnCode or a completed state
                    bool isSuccess = (returnCode == 277995714 || parsedState == ExcecutionState.COMPLETE.ToString());

                    // isSuccess compares state with the exact enum name, so a lower-case
                    // "complete" counts as success only when returnCode is 277995714.
                    result = new NICResult
                    {
                        Success = isSuccess,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = parsedState,
                        Progress = parsedProgress
                    };

                    _logger.Normal(0, $"NICROMTest - Storage Result : {System.Text.Json.JsonSerializer.Serialize<NICResult>(result)}");

                    // State-based status mapping
                    if (isSuccess)
                    {
                        // Status order is success first, then cancel by state or by code
                        // 477995800, then ERROR, then EXECUTING as RuntimeError, else Failed. For
                        // example, returnCode 5 with state "executing" gives RuntimeError.
                        statusId = StatusId.Completed; // Hard success
                    }
                    else if (string.Equals(parsedState, ExcecutionState.CANCELLED.ToString(), StringComparison.OrdinalIgnoreCase) || returnCode == 477995800)
                        statusId = StatusId.Cancelled;
                    else if (string.Equals(parsedState, ExcecutionState.ERROR.ToString(), StringComparison.OrdinalIgnoreCase))
                        statusId = StatusId.Failed;
                    else if (string.Equals(parsedState, ExcecutionState.EXECUTING.ToString(), StringComparison.OrdinalIgnoreCase))
                        statusId = StatusId.RuntimeError;
                    else
                        statusId = StatusId.Failed;
                }
                catch (Exception ex)
                {
                    // Any exception while parsing replaces the whole result with a fixed failure,
                    // while startTime and endTime still hold the native call's timings.
                    _logger.Error(0, $"NICROMTest - Error to parsing NIC ROM Result JSON: {ex.Message + " \n " + "Native Test result is : " + final}");
                    returnCode = 777995826; // Wrong return Code from Native PPAPI
                    returnMessage = "Failed to parse native test result in the test wrapper.";
                    statusId = StatusId.Failed;
                    result = new NICResult
                    {
                        Success = false,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = ExcecutionState.ERROR.ToString(),
                        Progress = 0
                    };
                }
            }
            catch (Exception ex)
            {
                // The inner catch's rethrow also ends here, so a library that fails to load or a
                // native call that throws gives Failed status with code 477995800, not the
                // Cancelled status that code maps to above.
                _logger.Error(0, $"NICROMTest - Error to Start the NIC ROM Test: {ex.Message}");
                // Reached when the native call, or setup before the parse step, throws, for example
                // while allocating handles.
                returnCode = 477995800;
                returnMessage = "Test Not able to Start";
                statusId = StatusId.Failed;
                result = new NICResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = ExcecutionState.ERROR.ToString(),
                    Progress = 0
                };
            }
            // The response carries the per-device metadata chosen above, the device index and the
            // DUID; the last three arguments are fixed as two empty strings and null.
            return new ROMTaskResponse(responseTaskMetaData, startTime, endTime, returnCode, returnMessage, statusId, result, nicDevIndexNumber, _nicTaskInput.DUID, "", "", null);
        }
    }
}
