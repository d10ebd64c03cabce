using System;
using System.IO;
using System.Runtime.InteropServices;
using HP.Vision.Utils.Logging;
using CDXCore;
using CDXCore.Interfaces;
using System.Threading.Tasks;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Factory for creating instances of ICPUStressTask.
/// </summary>
namespace SydeZo
{
    /// <summary>
    /// Builds a new NativeCPUStressTask for each request. Nothing is shared across runs.
    /// </summary>
    public class CPUStressTaskFactory : Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics.ICPUStressTaskFactory
    {
        public ICDXTask<CPUStressTestInput, CPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger)
            => new NativeCPUStressTask(logger);
    }

    /// <summary>
    /// Calls into HPCDXTestsCPU.dll (native) to run the CPU Stress Test on all cores and returns diag results.
    /// </summary>
    public class NativeCPUStressTask : ICDXTask<CPUStressTestInput, CPUStressTaskResponse, ITaskMetaData>
    {
        private ILogger? _logger;

        /// <summary>
        /// Represents the metadata for the CPU Stress test, including version information and other relevant details.
        /// </summary>
        public CPUStressTaskMetaData cpuStressMetaData = new CPUStressTaskMetaData();

        public ITaskMetaData MetaData { get { return cpuStressMetaData; } }
        public NativeCPUStressTask(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Delegate used to report progress updates from the native code to the managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// Function to run the CPU Stress Test on all cores of the CPU without fusion.
        /// </summary>
        [DllImport("HPCDXTestsCPU.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RunNonFusionStressTest(string jsonInput, ProgressCallback cstProgCallback, IntPtr cancelFlag);

        /// <summary>
        /// Asynchronously executes the CPU Stress test operation.
        /// </summary>
        /// <param name="cancellationToken">Enables cancellation of the asynchronous operation before it completes.</param>
        /// <param name="progress">Optional progress reporter for incremental updates during execution. May be <see langword="null"/>.</param>
        /// <returns>The test response, as a Task since this may take time.</returns>
        public async Task<CPUStressTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, CPUStressTestInput input)
        {
            // Both inputs are read here, before the try, so a null input throws out of
            // ExecuteAsync instead of producing a response.
            _logger?.Normal(0, $"Entered ExecuteAsync() method with CPU Core Count: {input.coreCount} and Stress Seconds: {input.stressSeconds}", "CPUStressTaskWrapper");
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = DateTime.UtcNow;
            StatusId statusId = StatusId.success; // Status not really used in Vision
            Int32 returnCode = -1;
            String returnMessage = "Unknown";
            bool stressTestSuccess = false;

            CPUStressTaskResult cpuStressResult;

            // The outer catch handles failures of the native run and around it, such as handle
            // allocation, with 477995800 and a Faulted state.
            try
            {
                // Pin a managed callback delegate so native can call us
                var cstProgCallback = new ProgressCallback(p =>
                {
                    try { progress?.Report(p); }
                    catch (Exception ex) { _logger?.Warn(0, $"Progress callback error: {ex.Message}", "CPUStressTaskWrapper"); }
                });
                // Prevents garbage collection of the delegate whose pointer native holds. It is
                // freed only after the native call returns.
                var delegateHandle = GCHandle.Alloc(cstProgCallback);

                string final = string.Empty;

                // Allocate a pinned byte: 0 = continue, non-zero = cancel
                byte zero = 0;
                // The pinned boxed byte is the shared cancel flag: 0 continues, non-zero asks
                // native to stop.
                var cancelHandle = GCHandle.Alloc(zero, GCHandleType.Pinned);
                IntPtr cancel = cancelHandle.AddrOfPinnedObject();

                // Monitor when cancellationToken is cancelled and set cancel to non-zero
                CancellationTokenRegistration registration = default;
                try
                {
                    // An already-cancelled token fires this callback synchronously, so native
                    // starts with the flag set.
                    registration = cancellationToken.Register(() =>
                    {
                        _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "CPUStressTaskWrapper");
                        // Must go through the pinned address. The local variable is a separate
                        // copy.
                        Marshal.WriteByte(cancel, 0, 1);
                    });

                    // serialize input using an anonymous type
                    var stressinput = new
                    {
                        input.coreCount,
                        input.stressSeconds
                    };
                    
                    // Keys come from the member names, e.g. {"coreCount":4,"stressSeconds":30}.
                    string jsonInput = JsonSerializer.Serialize(stressinput);
                    _logger?.Normal(0, "Starting CPU Stress Test with input: " + jsonInput, "CPUStressTaskWrapper");

                    // Run the native call off the thread pool to keep ExecuteAsync responsive
                    final = await Task.Run(() => Marshal.PtrToStringUni(
                                RunNonFusionStressTest(jsonInput, cstProgCallback, cancel)
                             ));
                }
                catch (Exception ex)
                {
                    // Logged and passed on, so the run is reported as rejected with 477995800.
                    _logger?.Error(0, "Exception occurred during CPU Stress Test execution: " + ex.Message, "CPUStressTaskWrapper");
                    throw;
                }
                finally
                {
                    // Clean up the registration        
                    registration.Dispose();
                    // The registration is disposed before this Free, so a concurrent cancel
                    // callback finishes before the byte's memory is released.
                    if (cancelHandle.IsAllocated) cancelHandle.Free();
                    if (delegateHandle.IsAllocated) delegateHandle.Free();
                }

                // Recorded after the native call has returned.
                endTime = DateTime.UtcNow;

                try
                {
                    // Parse returned JSON
                    if (string.IsNullOrWhiteSpace(final))
                    {
                        _logger?.Error(0, "Native returned empty JSON result.", "CPUStressTaskWrapper");
                        // Empty output takes the same failure path as unparseable JSON.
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
                            // Non-integer or out-of-range numbers throw, and the parse catch
                            // reports them as 777995826.
                            returnCode = rcProp.GetInt32();
                        }
                        else if (rcProp.ValueKind == JsonValueKind.String && int.TryParse(rcProp.GetString(), out var tmpRc))
                        {
                            returnCode = tmpRc;
                        }
                        else
                        {
                            // Non-numeric strings and other JSON kinds become -1, which never
                            // equals the success code.
                            returnCode = -1;
                        }
                    }
                    else
                    {
                        returnCode = -1;
                    }
                    // A null logger throws here because of the null-forgiving operator, and the
                    // result is reported as a parse failure.
                    _logger!.Normal(returnCode, $"CPU Stress Test completed with result: {final}", "CPUStressTaskWrapper");
                    
                    // Parse the "returnMessage", "state", and "progress" from the JSON result into variables
                    returnMessage = root.TryGetProperty("returnMessage", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty;
                    // A missing state becomes "UNKNOWN", which ends as testError.
                    string state = root.TryGetProperty("state", out var stateProp) ? stateProp.GetString() ?? "UNKNOWN" : "UNKNOWN";
                    // A progress value that is not an Int32 number throws into the parse catch.
                    int progressValue = root.TryGetProperty("progress", out var progProp) ? progProp.GetInt32() : 0;

                    // Success means native returned the exact success code and state says Completed, otherwise failure
                    stressTestSuccess = (returnCode == 227995711) && string.Equals(state, ExcecutionState.Completed.ToString(), StringComparison.OrdinalIgnoreCase);

                    // Create results for Vision
                    cpuStressResult = new CPUStressTaskResult
                    {
                        Success = stressTestSuccess,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = state,
                        Progress = progressValue
                    };

                    // Decide status: Success only if ReturnCode == 227995711, otherwise failure
                    if (stressTestSuccess)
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
                    _logger?.Error(0, "Error parsing CPU Stress Test JSON: " + ex.Message, "CPUStressTaskWrapper");
                    // Replaces the parsed code, so all parse-stage failures report the same value.
                    returnCode = 777995826; // ERROR_FAILED_TO_PARSE_JSON
                    returnMessage = "Failed to parse native test result in the test wrapper.";
                    statusId = StatusId.testError;
                    cpuStressResult = new CPUStressTaskResult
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
                _logger!.Error(0, "Exception occurred in ExecuteAsync - Error to start Stress Test: " + ex.Message, "CPUStressTaskWrapper");
                returnCode = 477995800; //ERROR_TEST_REJECTED;
                returnMessage = "Test not able to start";
                statusId = StatusId.testError;
                cpuStressResult = new CPUStressTaskResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = ExcecutionState.Faulted.ToString(),
                    Progress = 0
                };
            }

            return new CPUStressTaskResponse(
                this.cpuStressMetaData,
                startTime,
                endTime,
                statusId,
                returnCode,
                returnMessage,
                input.coreCount,
                cpuStressResult,
                "", "", null
            );
        }
    }
}
