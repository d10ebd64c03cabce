using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using HP.Vision.Utils.Logging;
using CDXCore;
using CDXCore.Interfaces;
using System.Threading.Tasks;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Factory for creating instances of ICPUSpeedTask.
/// </summary>
namespace SydeZo
{
    /// <summary>
    /// Creates a new NativeCPUSpeedTask per call, so each run has its own callback, cancel flag and
    /// metadata instance.
    /// </summary>
    public class CPUSpeedTaskFactory : Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics.ICPUSpeedTaskFactory
    {
        public ICDXTask<CPUSpeedTestInput, CPUSpeedTaskResponse, ITaskMetaData> GetTask(ILogger logger)
            => new NativeCPUSpeedTask(logger);
    }

    /// <summary>
    /// Represents a native CPU Speed task that performs Speed calculations to assess CPU performance.
    /// </summary>
    public class NativeCPUSpeedTask : ICDXTask<CPUSpeedTestInput, CPUSpeedTaskResponse, ITaskMetaData>
    {
        private ILogger? _logger;

        /// <summary>
        /// Represents the metadata for the CPU Speed task, such as its name, description, identifier and version.
        /// </summary>
        public CPUSpeedTaskMetaData cpuSpeedMetaData = new CPUSpeedTaskMetaData();
        public ITaskMetaData MetaData { get { return cpuSpeedMetaData; } }
        
        public NativeCPUSpeedTask(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Delegate used to report progress updates from the native code to the managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// Function to run the CPU Speed Test on all cores of the CPU without fusion.
        /// </summary>
        [DllImport("HPCDXTestsCPU.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RunNonFusionSpeedTest(string jsonInput, ProgressCallback speedTaskProgCallback, IntPtr cancelFlag);

        /// <summary>
        /// Asynchronously executes the CPU Speed test operation.
        /// </summary>
        /// <param name="cancellationToken">Enables cancellation of the asynchronous operation before it completes.</param>
        /// <param name="progress">Optional progress reporter for incremental updates during execution. May be <see langword="null"/>.</param>
        /// <returns>The test response, as a Task since this may take time.</returns>
        public async Task<CPUSpeedTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, CPUSpeedTestInput input)
        {
            // The start time is taken after this log call. If the outer catch fires before the
            // native call, endTime stays at its initial value near the start.
            _logger?.Normal(0, $"Entered ExecuteAsync() method with CPU Core Count: {input.coreCount}", "CPUSpeedTaskWrapper");
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = DateTime.UtcNow;
            StatusId statusId = StatusId.success; // Status not really used in Vision
            Int32 returnCode = -1;
            String returnMessage = "Unknown";
            bool speedTestSuccess = false;

            CPUSpeedTaskResult cpuSpeedResult;


            // Exceptions outside the parsing, such as GCHandle allocation or the native call
            // failing, are reported with 477995800 and a Faulted state.
            try
            {
                // Pin a managed callback delegate so native can call us
                var speedTaskProgCallback = new ProgressCallback(p =>
                {
                    try { progress?.Report(p); }
                    catch (Exception ex) { _logger?.Warn(0, $"Progress callback error: {ex.Message}", "CPUSpeedTaskWrapper"); }
                });
                // Keeps the delegate alive while native code can still invoke its function
                // pointer. It must not be freed until RunNonFusionSpeedTest has returned.
                var delegateHandle = GCHandle.Alloc(speedTaskProgCallback);

                string final = string.Empty;

                // Allocate a pinned byte: 0 = continue, non-zero = cancel
                byte zero = 0;
                // The byte is boxed and pinned so its address stays fixed. Native polls it: 0
                // means continue, anything else means cancel.
                var cancelHandle = GCHandle.Alloc(zero, GCHandleType.Pinned);
                IntPtr cancel = cancelHandle.AddrOfPinnedObject();

                // Monitor when cancellationToken is cancelled and set cancel to non-zero
                CancellationTokenRegistration registration = default;
                try
                {
                    // Register invokes the callback immediately when the token is already
                    // cancelled, so the flag can be set before the native test begins.
                    registration = cancellationToken.Register(() =>
                    {
                        _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "CPUSpeedTaskWrapper");
                        // Must write through the pinned pointer. Changing the local variable would
                        // not affect the boxed byte native reads.
                        Marshal.WriteByte(cancel, 0, 1);
                    });

                    // serialize input using an anonymous type
                    var speedinput = new
                    {
                        input.coreCount
                    };
                    
                    // Produces a single key from the member name, e.g. coreCount 8 gives
                    // {"coreCount":8}.
                    string jsonInput = JsonSerializer.Serialize(speedinput);
                    _logger?.Normal(0, "Starting CPU Speed Test with input: " + jsonInput, "CPUSpeedTaskWrapper");

                    // Run the native call off the thread pool to keep ExecuteAsync responsive
                    final = await Task.Run(() => Marshal.PtrToStringUni(
                                RunNonFusionSpeedTest(jsonInput, speedTaskProgCallback, cancel)
                             ));
                }
                catch (Exception ex)
                {
                    // Logged and passed on, so the run is reported as rejected with 477995800.
                    _logger?.Error(0, "Exception occurred during CPU Speed Test execution: " + ex.Message, "CPUSpeedTaskWrapper");
                    throw;
                }
                finally
                {
                    // Clean up the registration        
                    registration.Dispose();
                    // Order matters: the registration is disposed first, which waits for an
                    // in-flight callback, so the pinned byte is never written after being freed.
                    if (cancelHandle.IsAllocated) cancelHandle.Free();
                    if (delegateHandle.IsAllocated) delegateHandle.Free();
                }

                // Marks the end of the native run.
                endTime = DateTime.UtcNow;

                try
                {
                    // Parse returned JSON
                    if (string.IsNullOrWhiteSpace(final))
                    {
                        _logger?.Error(0, "Native returned empty JSON result.", "CPUSpeedTaskWrapper");
                        // Thrown on purpose so empty output and invalid JSON share one failure
                        // path.
                        throw new InvalidDataException("Empty result from native test.");
                    }

                    using var doc = JsonDocument.Parse(final);
                    var root = doc.RootElement;

                    // Access the "returnCode" property and assign its integer value to 'returnCode'
                    if (root.TryGetProperty("returnCode", out var rcProp))
                    {
                        // Handle both number and string forms, be tolerant of either
                        if (rcProp.ValueKind == JsonValueKind.Number)
                        {
                            // Numbers that are fractional or outside Int32 make GetInt32 throw,
                            // and the parse catch then assigns 777995826.
                            returnCode = rcProp.GetInt32();
                        }
                        else if (rcProp.ValueKind == JsonValueKind.String && int.TryParse(rcProp.GetString(), out var tmpRc))
                        {
                            returnCode = tmpRc;
                        }
                        else
                        {
                            // Any other JSON kind, or a string that is not an integer, becomes -1
                            // and therefore cannot count as success.
                            returnCode = -1;
                        }
                    }
                    else
                    {
                        returnCode = -1;
                    }
                    // The null-forgiving logger call throws when no logger was given, which is
                    // then reported as a parse failure.
                    _logger!.Normal(returnCode, $"CPU Speed Test completed with result: {final}", "CPUSpeedTaskWrapper");

                    // Parse the "returnMessage", "state", and "progress" from the JSON result into variables
                    returnMessage = root.TryGetProperty("returnMessage", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty;
                    // A missing or null state becomes "UNKNOWN" and ends as testError.
                    string state = root.TryGetProperty("state", out var stateProp) ? stateProp.GetString() ?? "UNKNOWN" : "UNKNOWN";
                    // Progress must be a JSON number within Int32. Otherwise this throws into the
                    // parse catch.
                    int progressValue = root.TryGetProperty("progress", out var progProp) ? progProp.GetInt32() : 0;

                    // Success means native returned the exact success code and state says Completed, otherwise failure
                    speedTestSuccess = (returnCode == 225995780) && string.Equals(state, ExcecutionState.Completed.ToString(), StringComparison.OrdinalIgnoreCase);

                    // Create results for Vision
                    cpuSpeedResult = new CPUSpeedTaskResult
                    {
                        Success = speedTestSuccess,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = state,
                        Progress = progressValue
                    };

                    // Decide status: Success only if ReturnCode == 225995780, otherwise failure
                    if (speedTestSuccess)
                    {
                        statusId = StatusId.success;
                    }
                    // Userinput bad when returnCode is 725995801
                    else if (string.Equals(state, ExcecutionState.Cancelled.ToString(), StringComparison.OrdinalIgnoreCase) || returnCode == 725995801)
                    {
                        statusId = StatusId.userAbortedTest;
                    }
                    else if (string.Equals(state, ExcecutionState.Paused.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        statusId = StatusId.userPausedTest;
                    }
                    else if (string.Equals(state, ExcecutionState.Faulted.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        statusId = StatusId.testError;
                    }
                    else
                    {
                        statusId = StatusId.testError;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Error(0, "Error parsing CPU Speed Test JSON: " + ex.Message, "CPUSpeedTaskWrapper");
                    // Overwrites whatever code was parsed, so every failure in this block reports
                    // the same code.
                    returnCode = 777995826; // ERROR_FAILED_TO_PARSE_JSON
                    returnMessage = "Failed to parse native test result in the test wrapper.";
                    statusId = StatusId.testError;
                    cpuSpeedResult = new CPUSpeedTaskResult
                    {
                        Success = false,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = ExcecutionState.Faulted.ToString(),
                        Progress = 0
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(0, "Exception occurred in ExecuteAsync - Error to start Speed Test: " + ex.Message, "CPUSpeedTaskWrapper");
                returnCode = 477995800; //ERROR_TEST_REJECTED;
                returnMessage = "Test not able to start";
                statusId = StatusId.testError;
                cpuSpeedResult = new CPUSpeedTaskResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = ExcecutionState.Faulted.ToString(),
                    Progress = 0
                };
            }

            return new CPUSpeedTaskResponse(
                this.cpuSpeedMetaData,
                startTime,
                endTime,
                statusId,
                returnCode,
                returnMessage,
                input.coreCount,
                cpuSpeedResult,
                "", "", null
            );
        }
    }

    /// <summary>
    /// Contains metadata information for the CPU Speed task, including unique identifiers and versioning details.
    /// </summary>
    /// <remarks>The <see cref="CPUSpeedTaskMetaData"/> class provides information about the CPU Speed
    /// diagnostics task, such as its name, description, unique identifier, and version. This metadata can be used to
    /// identify and manage the behavior of the CPU Speed task within the system.</remarks>
    public class CPUSpeedTaskMetaData : ITaskMetaData
    {
        public string TaskName => "CPUSpeedTask";
        public string TaskDescription => "This diagnostic will run the CPU Speed Test on all cores of the CPU";
        /// <summary>Returns a unique identifer for this diagnostics test</summary>
        public Guid TaskGuid => new Guid("{1BFE44AD-08B3-4689-887D-21AF923171B5}");
        /// <summary>Returns the version of this diagnostic test</summary>
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }

}
