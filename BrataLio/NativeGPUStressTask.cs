/*
 * Runs the native GPU stress test as a CDX task and builds a response from its JSON reply.
 * ExecuteAsync sends the input as JSON, with a progress callback and the address of a pinned
 * cancel byte, to the native entry point on a worker thread. It then parses the reply's returnCode
 * and state to choose a status. A token registration writes the cancel byte and native code reads
 * it, so the byte and the callback handle must stay allocated until the call returns. Setup or
 * call failures and empty or malformed replies each get their own failure result.
 */
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.VideoBL;
using Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics;
using HP.Vision.Utils.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrataLio
{
    /// <summary>
    /// Represents a wrapper class for integrating native GPU stress test functionality
    /// into a CDX-compatible task for execution and telemetry management.
    /// </summary>
    public class NativeGPUStressTask : ICDXTask<GPUStressTestInput, GPUStressTaskResponse, ITaskMetaData>
    {
        /// <summary>
        /// May be null; every log call uses the null-conditional operator, so a null logger only
        /// silences logging.
        /// </summary>
        private ILogger _logger;
        public ITaskMetaData MetaData => gpuStressMetaData;
        /// <summary>
        /// One metadata instance, returned by MetaData and passed into every response this task
        /// builds.
        /// </summary>
        public GPUStressTaskMetaData gpuStressMetaData = new GPUStressTaskMetaData();

        // Callback delegate (native DLL will invoke)
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void  ProgressCallback(int progress);

        /// <summary>
        /// Takes the JSON input as a UTF-16 string, the progress callback and the cancel byte's
        /// address; the returned pointer is read as a UTF-16 JSON result string.
        /// </summary>
        [DllImport(@"HPCDXTestsVideo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]        
        public static extern IntPtr RunNonFusionGPUStressTest(
            string jsonInput,
            ProgressCallback progressCallback,
            IntPtr cancelFlag);

        public NativeGPUStressTask(ILogger logger)
        {
            _logger = logger;
        }

    #region Implementation of ICDXTask

    public async Task<GPUStressTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, GPUStressTestInput input)
    {
        // A null input throws here, before any try block, so it faults the returned task instead
        // of producing a failure response.
        _logger?.Normal(0, $"Entered ExecuteAsync() method with StressSeconds: {input.stressSeconds}, GPU: {input.graphicsName}", "GPUStressTaskWrapper");
        DateTime startTime = DateTime.UtcNow;
        // Set at entry so a run that fails before the native call reports an end time close to the
        // start time.
        DateTime endTime = DateTime.UtcNow;
        
        StatusId cdxStatus = StatusId.Success;
        int returnCode = -1; 
        string returnMessage = "Unknown";
        bool success = false;
        GPUStressTaskResult taskResult;
        try
        {
           
            // Prepare native progress callback
            ProgressCallback gpuProgCallback = (int p) =>
            {
                // Exceptions from the reporter are caught and logged so they do not propagate back
                // into the native code that invoked the callback.
                try { progress?.Report(p); }
                catch (Exception ex) { _logger?.Warn(0, "Progress callback error: " + ex.Message, "GPUStressTaskWrapper"); }
            };

            // A normal, unpinned handle keeps the delegate reachable, so the garbage collector
            // cannot reclaim it while native code still holds its function pointer.
            GCHandle delegateHandle = GCHandle.Alloc(gpuProgCallback);

            string final = string.Empty;
            byte cancelFlag = 0;
            // Allocating the handle boxes a copy of cancelFlag, so cancellation writes go to the
            // pinned box through cancelPtr, not to the local; pinning keeps that address fixed
            // while native code reads it.
            GCHandle cancelPin = GCHandle.Alloc(cancelFlag, GCHandleType.Pinned);
            IntPtr cancelPtr = cancelPin.AddrOfPinnedObject();
            CancellationTokenRegistration registration = default;

            // The registration is made before the native call starts; if the token is already
            // cancelled, Register runs the callback at once, so the flag is set before the test
            // begins.
            try
            {
                // First register the cancellation callback. It responds by writing the native cancel flag.
                registration = cancellationToken.Register(() =>
                {
                    _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "GPUStressTaskWrapper");
                    // direct write to the 0 or 1 byte; native polls it
                    Marshal.WriteByte(cancelPtr, 0, 1);
                });

                // Build JSON input and marshal to native
                string jsonInput = JsonSerializer.Serialize(new
                {
                    stressSeconds = input.stressSeconds,
                    displayWindow = input.displayWindow,
                    graphicsName = input.graphicsName ?? string.Empty
                });

                // The blocking native call runs on a thread-pool thread. The token is not passed
                // to Task.Run, so cancellation reaches the test only through the native flag.
                final = await Task.Run(() =>
                {
                    // A null result pointer becomes a null string, which the empty-result check
                    // below turns into a parse failure.
                    var resultPtr = RunNonFusionGPUStressTest(jsonInput, gpuProgCallback, cancelPtr);
                    // convert returned UTF-16 pointer/string to a managed string
                    return Marshal.PtrToStringUni(resultPtr);
                });
            }
            catch (Exception ex)
            {
                // Execution errors are logged and passed on, so the run is reported as not able to
                // start.
                _logger?.Error(0, $"Exception occurred during GPU Stress Test execution: {ex.Message}", "GPUStressTaskWrapper");
                throw;
            }
            finally
            {
                // The registration is disposed first because disposal waits for a cancellation
                // callback that is already running, so nothing writes through cancelPtr after the
                // pin is freed.
                registration.Dispose();
                if (cancelPin.IsAllocated)
                    cancelPin.Free();
                if (delegateHandle.IsAllocated)
                    delegateHandle.Free();
            }
            


            // Reached only after the native call returns; earlier failures keep the end time set
            // at entry.
            endTime = DateTime.UtcNow;

            // Parse JSON result from agent
            try
            {
                if (string.IsNullOrWhiteSpace(final))
                {
                    _logger?.Error(0, "Native returned empty JSON result.", "GPUStressTaskWrapper");
                    // Caught by the catch below, so an empty or null reply is reported the same
                    // way as malformed JSON, with the wrapper error code.
                    throw new InvalidDataException("Empty result from native test.");
                }
                // Parse returnCode first (for classification)
                using var doc = JsonDocument.Parse(final);
                var root = doc.RootElement;

                // returnCode: number or string -> normalize to int
                
                if (root.TryGetProperty("returnCode", out var rcEl))
                {
                    // Example: 255995816 and "255995816" both give 255995816, while "abc", true or
                    // a missing field give -1. A non-integer number or one outside the Int32 range
                    // makes GetInt32 throw, which ends in the parse-failure branch.
                    if (rcEl.ValueKind == JsonValueKind.Number)
                        returnCode = rcEl.GetInt32();
                    else if (rcEl.ValueKind == JsonValueKind.String && int.TryParse(rcEl.GetString(), out var parsedRc))
                        returnCode = parsedRc;
                    else
                        returnCode = -1;
                }
                else
                    returnCode = -1;

                _logger?.Normal(returnCode, "GPU Stress Test completed with result: " + final, "GPUStressTaskWrapper");
                // Parse other fields.
                returnMessage = root.TryGetProperty("returnMessage", out var msgEl) ? (msgEl.GetString() ?? string.Empty) : string.Empty;
                // GetString throws if state or returnMessage is present but is neither a string
                // nor null, and GetInt32 throws on a non-integer progress; any of these discards
                // the whole parse and gives the wrapper-error result.
                var state = root.TryGetProperty("state", out var stateEl) ? (stateEl.GetString() ?? "UNKNOWN") : "UNKNOWN";
                int progressInt = root.TryGetProperty("progress", out var prEl) ? prEl.GetInt32() : 0;
                // gpuData is passed on as its raw JSON text, whatever its kind, without being
                // interpreted.
                string gpuDataString = root.TryGetProperty("gpuData", out var gdEl) ? gdEl.GetRawText() : string.Empty;

                //Apply business decisioning using state/errorCode
                bool passingCodes = (returnCode == 255995816) || (returnCode == 255995815); // Pass codes
                // Success needs both a pass code and the Completed state, matched
                // case-insensitively against the enum member's name. Example: 255995816 with
                // "completed" passes; 255995815 with "Failed" does not.
                bool completed = string.Equals(state, ExcecutionState.Completed.ToString(), StringComparison.OrdinalIgnoreCase); // Test reported OK

                success = passingCodes && completed;
                taskResult = new GPUStressTaskResult
                {
                    Success = success,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = state,
                    Progress = progressInt,
                    GpuData = gpuDataString
                };

                // Order matters. A run that did not succeed counts as cancelled if its state is
                // Cancelled or its code is 755995800, before Skipped or Failed are checked, so
                // code 755995800 with state Skipped gives Cancelled. An unmatched state such as
                // UNKNOWN falls to Failed.
                if (success)
                {
                    cdxStatus = StatusId.Success;
                }
                else if (string.Equals(state, ExcecutionState.Cancelled.ToString(), StringComparison.OrdinalIgnoreCase)
                         || returnCode == 755995800) // Cancel code
                {
                    cdxStatus = StatusId.Cancelled;
                }
                else if (string.Equals(state, ExcecutionState.Skipped.ToString(), StringComparison.OrdinalIgnoreCase)) // skipping control
                {
                    cdxStatus = StatusId.Skipped;
                }
                else if (string.Equals(state, ExcecutionState.Failed.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    cdxStatus = StatusId.Failed;
                }
                else
                {
                    cdxStatus = StatusId.Failed;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(0, $"Error parsing GPU Stress Test JSON: {ex.Message}", "GPUStressTaskWrapper");
                // Fallback if returning null or, if needed, unparseable JSON
                returnCode = 777995826; // wrapper error
                returnMessage = "Failed to parse native test result in the test wrapper.";
                cdxStatus = StatusId.Failed;
                // GpuData is left unset here, and State uses the enum name so it matches the
                // strings the success path compares.
                taskResult = new GPUStressTaskResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = ExcecutionState.Failed.ToString(), // Closest state
                    Progress = 0
                };
            }
        }
        catch (Exception ex)
        {
            // Only setup exceptions and the rethrown native-call exception reach this catch; parse
            // errors are handled inside.
            _logger?.Error(0, $"Exception occurred in ExecuteAsync - Error to start GPU Stress Test: {ex.Message}", "GPUStressTaskWrapper");
            // Reached when setup or the native call throws.
            returnCode = 477995800;
            returnMessage = "Test not able to start";
            cdxStatus = StatusId.Failed;
            taskResult = new GPUStressTaskResult
            {
                Success = false,
                Message = returnMessage,
                ReturnCode = returnCode,
                State = ExcecutionState.Failed.ToString(),
                Progress = 0
            };
        }
        // startTime is always the entry time; endTime marks the native return only when the call
        // completed.
        return new GPUStressTaskResponse(
            gpuStressMetaData,
            startTime,
            endTime,
            cdxStatus,
            returnCode,
            returnMessage,
            taskResult,
            "",  // ScanCode
            "",  // RetestEndTime
            null,  // TelemetryEvent
            ""   // IssueDescription
            );
        }
        #endregion
    }
}
