/*
 * Runs a wireless adapter test in module or stress mode through a native library and builds a
 * mode-specific response from its JSON reply. Two factories each create a NativeWirelessTask fixed
 * to one mode, and that mode then selects the metadata, the success code, the stress runtime sent
 * to native code and the response type. ExecuteAsync stores the caller's input and builds JSON
 * from it with defaults, logging it with the password masked. It then runs the native call on a
 * pool thread with a progress callback and a pinned one-byte cancel flag. The reply's returnCode,
 * message, state, progress and nicData become a NICResult and a StatusId, with fixed failure
 * results for start and parse errors.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.NetworkBL;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;
using HP.Vision.Utils.Logging;

namespace CyteNex
{
    /// <summary>
    /// Factory for the stress-test interface; every task it returns runs in StressTest mode.
    /// </summary>
    public class WirelessStressTaskFactory : INICWSTaskFactory
    {
        public ICDXTask<NICWirelessTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput)
        {
            return new NativeWirelessTask(logger, nicTaskInput, WirelessTestMode.StressTest);
        }
    }
    /// <summary>
    /// Factory for the module-test interface; every task it returns runs in ModuleTest mode.
    /// </summary>
    public class WirelessModuleTaskFactory : INICWMTaskFactory
    {
        public ICDXTask<NICWirelessTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput)
        {
            return new NativeWirelessTask(logger, nicTaskInput, WirelessTestMode.ModuleTest);
        }
    }

    /// <summary>
    /// The properties are expression-bodied, so each read rebuilds its value, and the GUID string
    /// is parsed again on every access.
    /// </summary>
    public class NICWirelessStressTaskMetaData : ITaskMetaData
    {
        public string TaskName => "WirelessStressTask";
        public string TaskDescription => "Executes Native Wireless Stress Test on a NIC Device.";
        public Guid TaskGuid => Guid.Parse("{B5C2C991-A729-4F3C-B366-660FAF1DC92C}");

        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
    public class NICWirelessModuleTaskMetaData : ITaskMetaData
    {
        public string TaskName => "WirelessModuleTask";
        public string TaskDescription => "Executes Native Wireless Module Test on a NIC Device.";
        public Guid TaskGuid => Guid.Parse("{C6D3DA02-B830-5F4D-C477-771EBF2DC93D}");

        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
    /// <summary>
    /// Used by NativeROMTask for devices whose Type is not the wired name; NativeWirelessTask does
    /// not use it.
    /// </summary>
    public class NICWirelessROMTaskMetaData : ITaskMetaData
    {
        public string TaskName { get; } = "WirelessROMTask";
        public string TaskDescription { get; } = "Executes Native NIC Wireless ROM Test on a NIC Device.";
        public Guid TaskGuid { get; } = System.Guid.Parse("{A9890C79-1C7C-49F3-9A59-C178D377798E}");
        public Version TaskVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
    /// <summary>
    /// Chooses the metadata, success code, stress runtime and response type for a task; the
    /// constructor defaults to StressTest.
    /// </summary>
    public enum WirelessTestMode
    {
        ModuleTest,
        StressTest
    }

    public class NativeWirelessTask : ICDXTask<NICWirelessTestInput, ITaskResponse, ITaskMetaData>
    {
        private readonly ILogger _logger;
        private readonly NICDeviceInfo _nicDevice;
        private readonly WirelessTestMode _testMode;
        /// <summary>
        /// Set from the input at the start of each ExecuteAsync call and read by CreateJsonInput,
        /// which therefore has to run after that assignment.
        /// </summary>
        private NICWirelessTestInput _wirelessNICInfo;

        /// <summary>
        /// Returns a new metadata object on every read, chosen by mode; ExecuteAsync reads it again
        /// when building the response.
        /// </summary>
        public ITaskMetaData MetaData
        {
            get
            {
                if (_testMode == WirelessTestMode.StressTest)
                {
                    return new NICWirelessStressTaskMetaData();
                }
                
                return new NICWirelessModuleTaskMetaData();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        [DllImport("HPCDXTestsNIC.dll", EntryPoint = "SetLogSeverity", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetSeverity(int severityLevel);


        /// <summary>
        /// Takes UTF-16 JSON in, a progress callback and the cancel flag's address, and returns a
        /// pointer to a UTF-16 JSON result string.
        /// </summary>
        [DllImport("HPCDXTestsNIC.dll", EntryPoint = "NativeWirelessTestFunc", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr NativeWirelessTest(string jsonInput, NativeWirelessTask.ProgressCallback progressCallback, IntPtr cancel);

        /// <summary>
        /// A null logger or device throws ArgumentNullException, so _logger is never null
        /// afterwards.
        /// </summary>
        public NativeWirelessTask(ILogger logger, NICDeviceInfo nicTaskInput, WirelessTestMode testMode = WirelessTestMode.StressTest)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nicDevice = nicTaskInput ?? throw new ArgumentNullException(nameof(nicTaskInput));
            _testMode = testMode;
        }

        /// <summary>
        /// Returns a response on setup, native and parse failures instead of throwing; the concrete
        /// response type depends on the mode.
        /// </summary>
        public async Task<ITaskResponse> ExecuteAsync(System.Threading.CancellationToken cancellationToken, IProgress<int> progress, NICWirelessTestInput input)
        {
            string testTypeName = _testMode == WirelessTestMode.StressTest 
                ? "WirelessStressTest" 
                : "WirelessModuleTest";

            // Both times start at call entry, so a failure before the native call still yields
            // usable values.
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = DateTime.UtcNow;
            StatusId statusId = StatusId.Failed;
            int resultCode = -1;
            string resultMessage = "Unkanown";
            NICResult nicResult = new NICResult();

            try
            {
                // Any exception from here through the native call, such as a null input making
                // CreateJsonInput throw, is handled by the outer catch with code 477995800.
                _logger?.Normal(0, $"{testTypeName} - Test started executing");
                startTime = DateTime.UtcNow;
                _logger?.Normal(0, $"{testTypeName} - Start Time: {startTime}");

                // Assign input
                _wirelessNICInfo = input;

                // Prepare JSON input for native function
                string jsonInput = CreateJsonInput();
                // Only the logged copy has its password replaced; jsonInput goes to native code
                // unchanged.
                _logger?.Normal(0, $"{testTypeName} - JSON Input: {MaskPassword(jsonInput)}");

                // Set up progress reporting callback
                ProgressCallback progressCallback = p =>
                {
                    // Once cancellation is requested, later progress reports are dropped. An
                    // exception from Report is logged rather than allowed to unwind into the
                    // native caller.
                    if (cancellationToken.IsCancellationRequested)
                        return; // avoid posting into a disposed UI
                    try
                    {
                        progress?.Report(p);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn(0, $"Progress callback error: {ex.Message}");
                    }
                };


                // Keeps the delegate reachable for the whole native call; the finally block frees
                // the handle.
                var delegateHandle = GCHandle.Alloc(progressCallback);

                string final = string.Empty;

                // Pin cancel flag in memory
                var cancelBuffer = new byte[1];
                // The pinned one-element array gives the native code a fixed address; the
                // registration below writes 1 into it.
                var bufferHandle = GCHandle.Alloc(cancelBuffer, GCHandleType.Pinned);
                IntPtr cancel = bufferHandle.AddrOfPinnedObject();

                CancellationTokenRegistration registration = default;
                try
                {
                    // Runs at once if the token is already cancelled. The endTime it records is
                    // replaced below whenever the native call returns normally.
                    registration = cancellationToken.Register(() =>
                    {
                        _logger?.Normal(0, $"{testTypeName} - Cancellation requested → setting native cancel flag.");
                        endTime = DateTime.UtcNow;
                        Marshal.WriteByte(cancel, 0, 1);
                    });

                    // A zero pointer gives a null string, which becomes empty; the JSON parse then
                    // rejects it, yielding code 777995826.
                    final = await Task.Run(() => Marshal.PtrToStringUni(NativeWirelessTest(jsonInput, progressCallback, cancel)) ?? string.Empty);
                    _logger?.Normal(0, $"{testTypeName} - Test Executed, Result from Native C++ dll: {final}");
                }
                catch (Exception ex)
                {
                    _logger?.Error(0, $"{testTypeName} - Test Execution Failed: {ex.Message}");
                    throw;
                }
                finally
                {
                    // Dispose comes before freeing the flag's handle, so the cancel callback is no
                    // longer registered to write into memory that is about to be released.
                    registration.Dispose();
                    if (bufferHandle.IsAllocated)
                        bufferHandle.Free();
                    if (delegateHandle.IsAllocated)
                        delegateHandle.Free();
                }

                endTime = DateTime.UtcNow;
                _logger?.Normal(0, $"{testTypeName} - End Time: {endTime}");

                // Parse native result JSON
                try
                {
                    // Empty or malformed text throws here, and the catch below reports 777995826.
                    using var nativeDocument = System.Text.Json.JsonDocument.Parse(final);
                    var nativeResult = nativeDocument.RootElement;

                    // resultCode is still -1 at this point, so this log entry is written with
                    // that value.
                    _logger?.Normal(resultCode, $"{testTypeName} - Test completed with result: " + final);

                    // Parse return code
                    if (nativeResult.TryGetProperty("returnCode", out var returnCodeProp))
                    {
                        // A number or numeric string is used, and anything else gives -1. For
                        // example, "123" gives 123 and null gives -1, while a non-Int32 number
                        // such as 2.5 throws into the parse catch.
                        if (returnCodeProp.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            resultCode = returnCodeProp.GetInt32();
                        }
                        else if (returnCodeProp.ValueKind == System.Text.Json.JsonValueKind.String 
                                 && int.TryParse(returnCodeProp.GetString(), out int parsedCode))
                        {
                            resultCode = parsedCode;
                        }
                        else
                        {
                            resultCode = -1;
                        }
                    }
                    else
                    {
                        resultCode = -1;
                    }

                    // Parse message
                    resultMessage = nativeResult.TryGetProperty("message", out var messageProp)
                        ? messageProp.GetString() ?? string.Empty
                        : string.Empty;

                    // Parse state
                    string parsedState = nativeResult.TryGetProperty("state", out var stateProp)
                        ? stateProp.GetString() ?? "UNKNOWN"
                        : "UNKNOWN";

                    // If progress is present it must be an Int32 number; otherwise GetInt32 throws
                    // and the whole reply is treated as a parse failure. Note that the message
                    // above is read from the "message" key.
                    int progressVal = nativeResult.TryGetProperty("progress", out var progressOut)
                        ? progressOut.GetInt32()
                        : 0;

                    // Parse nicData
                    try
                    {
                        // A missing nicData key passes an empty string, which Deserialize rejects.
                        // That failure, like malformed nicData, is only logged, and NICTestData
                        // keeps whatever the default NICResult holds.
                        var nicData = JsonSerializer.Deserialize<NICTestData>(
                            nativeResult.TryGetProperty("nicData", out var nicDataElement)
                                ? nicDataElement.GetRawText()
                                : string.Empty);

                        _logger?.Normal(0, $"{testTypeName} - NIC Object data: {System.Text.Json.JsonSerializer.Serialize<NICTestData>(nicData)}");
                        nicResult.NICTestData = nicData;
                    }
                    catch (Exception jsonEx)
                    {
                        _logger?.Warn(0, $"{testTypeName} - Failed to deserialize nicData: {jsonEx.Message}");
                    }

                    // Determine success based on mode
                    bool isSuccess = DetermineSuccess(resultCode, _testMode);

                    // Map status based on result code and state
                    statusId = MapToStatusId(isSuccess, parsedState, resultCode);

                    // At this point nicResult holds only the NICTestData assigned above; the
                    // rebuild below adds the code, message, state, progress and success.
                    _logger?.Normal(0, $"{testTypeName} - Parsed NIC Result: {System.Text.Json.JsonSerializer.Serialize<NICResult>(nicResult)}");

                    // Set NIC result with from Wrapper testTypeName/testType information
                    nicResult = new NICResult
                    {
                        Message = resultMessage,
                        ReturnCode = resultCode,
                        State = parsedState,
                        Progress = progressVal,
                        Success = isSuccess,
                        NICTestData = nicResult.NICTestData // Preserve nicData
                    };
                }
                catch (Exception ex)
                {
                    // On a parse failure the result gets zeroed ping counters and an UNKNOWN
                    // connection status rather than empty nicData.
                    _logger?.Error(0, $"{testTypeName} - Error parsing Result JSON: {ex.Message}\nNative Test result: {final}");
                    resultCode = 777995826;
                    resultMessage = "Failed to parse native test result in the test wrapper.";
                    statusId = StatusId.Failed;
                    nicResult = new NICResult
                    {
                        Message = resultMessage,
                        ReturnCode = resultCode,
                        State = ExcecutionState.ERROR.ToString(),
                        Progress = 0,
                        NICTestData = new NICTestData
                        {
                            SuccessfulPings = 0,
                            FailedPings = 0,
                            TotalPings = 0,
                            ConnectionStatus = "UNKNOWN",
                            InterfaceDescription = string.Empty,
                            IRQNumber = 0
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // The inner catch's rethrow also ends here, so a library that fails to load or a
                // native call that throws gives Failed status with code 477995800; MapToStatusId
                // is not consulted.
                _logger?.Error(0, $"{testTypeName} - Error starting test: {ex.Message}");
                resultCode = 477995800;
                resultMessage = "Test not able to start";
                statusId = StatusId.Failed;
                nicResult = new NICResult
                {
                    Message = resultMessage,
                    ReturnCode = resultCode,
                    State = ExcecutionState.ERROR.ToString(),
                    Progress = 0,
                    NICTestData = new NICTestData
                    {
                        SuccessfulPings = 0,
                        FailedPings = 0,
                        TotalPings = 0,
                        ConnectionStatus = "UNKNOWN",
                        InterfaceDescription = string.Empty,
                        IRQNumber = 0
                    }
                };
            }

            // Return appropriate response based on mode
            if (_testMode == WirelessTestMode.ModuleTest)
            {
                // Both branches pass the same arguments and differ only in the response type; any
                // mode other than ModuleTest takes the stress branch.
                _logger?.Normal(0, $"{testTypeName} - Module Test specific handling can be done here if needed.");
                return new WirelessModuleTaskResponse(
                            MetaData,
                            startTime,
                            endTime,
                            resultCode,
                            resultMessage,
                            statusId,
                            nicResult,
                            _nicDevice.DeviceName,
                            _nicDevice.DUID ?? string.Empty,
                            string.Empty,
                            string.Empty);
            }

            else // Default to StressTest
            {
                return new WirelessStressTaskResponse(
                            MetaData,
                            startTime,
                            endTime,
                            resultCode,
                            resultMessage,
                            statusId,
                            nicResult,
                            _nicDevice.DeviceName,
                            _nicDevice.DUID ?? string.Empty,
                            string.Empty,
                            string.Empty);
            }
        }

        /// <summary>
        /// Builds the native input from _wirelessNICInfo with defaults. A blank target is replaced
        /// by a fixed default address, a timeout of zero or less becomes 5000, and in stress mode a
        /// duration of zero or less becomes 30000. For example, timeout -1 and duration 0 in stress
        /// mode send 5000 and 30000, while module mode always sends stress_runtime 0.
        /// </summary>
        private string CreateJsonInput()
        {
            var input = new
            {
                ap_name = _wirelessNICInfo.AccessPointName ?? string.Empty,
                ap_name_passwd = _wirelessNICInfo.AccessPointPassword ?? string.Empty,
                ping_target = string.IsNullOrWhiteSpace(_wirelessNICInfo.TargetIPAddress) ? "8.8.8.8" : _wirelessNICInfo.TargetIPAddress,
                ping_timeout = _wirelessNICInfo.PingTimeout > 0 ? _wirelessNICInfo.PingTimeout : 5000,
                stress_runtime = _testMode == WirelessTestMode.StressTest
                    ? (_wirelessNICInfo.StressTestDuration > 0 ? _wirelessNICInfo.StressTestDuration : 30000)
                    : 0, // Not used in module mode
                mode = _testMode.ToString().ToLower() // "moduletest" or "stresstest"
            };

            return System.Text.Json.JsonSerializer.Serialize(input);
        }

        /// <summary>
        /// Parses the JSON, replaces the ap_name_passwd value with *** when the key exists, and
        /// serializes it again. Input without that key comes back reserialized but otherwise
        /// unchanged, and text that isn't valid JSON throws.
        /// </summary>
        private static string MaskPassword(string json)
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json);
            if (node is System.Text.Json.Nodes.JsonObject obj && obj.ContainsKey("ap_name_passwd"))
                obj["ap_name_passwd"] = "***";
            return node?.ToJsonString() ?? string.Empty;
        }

        /// <summary>
        /// Each mode has a single success code that the returned code must match exactly. The
        /// default arm applies only to values outside the two named modes.
        /// </summary>
        private bool DetermineSuccess(int resultCode, WirelessTestMode testMode)
        {
            //  Success detection based on result code and testMode
            switch (testMode)
            {
                case WirelessTestMode.ModuleTest:
                    return resultCode == 277995720;
                case WirelessTestMode.StressTest:
                    return resultCode == 277995726;
                default:
                    return resultCode == 995726;
            }
        }

        /// <summary>
        /// Order matters: success first, then cancel by state or by code 777995800, then codes
        /// 777990170 and 777995686 as Failed, then EXECUTING as Started, else Failed. A CANCELLED
        /// state therefore wins over those failure codes, and state matching ignores case.
        /// </summary>
        private StatusId MapToStatusId(bool success, string state, int resultCode)
        {
            if (success)
                return StatusId.Completed;

            if (string.Equals(state, ExcecutionState.CANCELLED.ToString(), StringComparison.OrdinalIgnoreCase) 
                || resultCode == 777995800)
                return StatusId.Cancelled;

            if (resultCode == 777990170 || resultCode == 777995686)
                return StatusId.Failed;
            
            // A reply still in the EXECUTING state maps to Started here, whereas the ROM task maps
            // it to RuntimeError.
            if (string.Equals(state, ExcecutionState.EXECUTING.ToString(), StringComparison.OrdinalIgnoreCase))
                return StatusId.Started;

            return StatusId.Failed;
        }
    }
}
