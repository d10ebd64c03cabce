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
/// Factory for creating instances of ICPUExtendedStressTask.
/// </summary>
namespace SydeZo
{
    /// <summary>
    /// Hands out a new NativeCPUExtendedStressTask per call, so no callback, cancel flag or result
    /// is shared between runs.
    /// </summary>
    public class CPUExtendedStressTaskFactory : Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics.ICPUExtendedStressTaskFactory
    {
        public ICDXTask<CPUStressTestInput, CPUExtendedStressTaskResponse, ITaskMetaData> GetTask(ILogger logger)
            => new NativeCPUExtendedStressTask(logger);
    }

    /// <summary>
    /// Calls into HPCDXTestsCPU.dll (native) to run the CPU Extended Stress Test on all cores and returns diag results.
    /// </summary>
    public class NativeCPUExtendedStressTask : ICDXTask<CPUStressTestInput, CPUExtendedStressTaskResponse, ITaskMetaData>
    {
        private ILogger? _logger;
        /// <summary>
        /// Represents the metadata for the CPU Extended Stress Test.
        /// </summary>
        public CPUExtendedStressTaskMetaData cpuExtendedStressMetaData = new CPUExtendedStressTaskMetaData();

        /// <summary>
        /// Exposes the same metadata instance that is passed into every response this task builds.
        /// </summary>
        public ITaskMetaData MetaData { get { return cpuExtendedStressMetaData; } }
        public NativeCPUExtendedStressTask(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Delegate used to report progress updates from the native code to the managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// Function to run the CPU Extended Stress Test on all cores of the CPU without fusion.
        /// </summary>
        [DllImport("HPCDXTestsCPU.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RunNonFusionExtendedStressTest(string jsonInput, ProgressCallback cstProgCallback, IntPtr cancelFlag);

        /// <summary>
        /// Asynchronously executes the CPU Extended Stress test operation.
        /// </summary>
        /// <param name="cancellationToken">Enables cancellation of the asynchronous operation before it completes.</param>
        /// <param name="progress">Optional progress reporter for incremental updates during execution. May be <see langword="null"/>.</param>
        /// <returns>The test response, as a Task since this may take time.</returns>
        public async Task<CPUExtendedStressTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, CPUStressTestInput input)
        {
            // Timing starts after this log call. endTime is reset after the native call, so on an
            // early failure both stamps are close to the start time.
            _logger?.Normal(0, $"Entered ExecuteAsync() method with CPU Core Count: {input.coreCount}", "CPUExtendedStressTaskWrapper");
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = DateTime.UtcNow;
            StatusId statusId = StatusId.success; // Status not really used in Vision
            Int32 returnCode = -1;
            String returnMessage = "Unknown";
            bool stressTestSuccess = false;

            CPUExtendedStressTaskResult cpuExtendedStressResult;

            // The outer catch covers failures of the native call and around it, such as handle
            // allocation, and reports them with the "test rejected" code 477995800.
            try
            {
                // Pin a managed callback delegate so native can call us
                var cstProgCallback = new ProgressCallback(p =>
                {
                    try { progress?.Report(p); }
                    catch (Exception ex) { _logger?.Warn(0, $"Progress callback error: {ex.Message}", "CPUExtendedStressTaskWrapper"); }
                });
                // The handle keeps the delegate reachable while native code holds its function
                // pointer. It is freed only after the native call has returned, because collecting
                // it earlier would leave native calling into a dead delegate.
                var delegateHandle = GCHandle.Alloc(cstProgCallback);

                string final = string.Empty;

                // Allocate a pinned byte: 0 = continue, non-zero = cancel
                byte zero = 0;
                // Pinning keeps the byte at a fixed address, so the pointer handed to native stays
                // valid until cancelHandle.Free in the finally block.
                var cancelHandle = GCHandle.Alloc(zero, GCHandleType.Pinned);
                IntPtr cancel = cancelHandle.AddrOfPinnedObject();

                // Monitor when cancellationToken is cancelled and set cancel to non-zero
                CancellationTokenRegistration registration = default;
                try
                {
                    // If the token is already cancelled, Register runs the callback at once. The
                    // flag is then 1 before native starts, and native sees a cancel on its first
                    // check.
                    registration = cancellationToken.Register(() =>
                    {
                        _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "CPUExtendedStressTaskWrapper");
                        // Writes through the pinned address rather than the local variable,
                        // because the boxed copy is what native reads.
                        Marshal.WriteByte(cancel, 0, 1);
                    });

                    // serialize input using an anonymous type
                    var extendedStressInput = new
                    {
                        input.coreCount,
                        input.stressSeconds,
                        fusion = 0, // not fusion
                        iterations = 5,
                        tolerance = 0.00000005,
                        minLoadPercent = 50,
                        maxLoadPercent = 95
                    };
                    
                    // Property names follow the anonymous type, e.g. coreCount 4 and stressSeconds
                    // 60 give {"coreCount":4,"stressSeconds":60,"fusion":0,"iterations":5,...}.
                    // Renaming a member changes the JSON key native receives.
                    string jsonInput = JsonSerializer.Serialize(extendedStressInput);
                    _logger?.Normal(0, "Starting CPU ExtendedStress Test with input: " + jsonInput, "CPUExtendedStressTaskWrapper");

                    // Run the native call off the thread pool to keep ExecuteAsync responsive
                    final = await Task.Run(() => Marshal.PtrToStringUni(
                                RunNonFusionExtendedStressTest(jsonInput, cstProgCallback, cancel)
                             ));
                }
                catch (Exception ex)
                {
                    // The exception is logged and passed on, so the run is reported as rejected
                    // with 477995800.
                    _logger?.Error(0, "Exception occurred during CPU ExtendedStress Test execution: " + ex.Message, "CPUExtendedStressTaskWrapper");
                    throw;
                }
                finally
                {
                    // Clean up the registration        
                    registration.Dispose();
                    // The registration is disposed before the flag is freed. Dispose waits for a
                    // running callback, so WriteByte cannot hit freed memory.
                    if (cancelHandle.IsAllocated) cancelHandle.Free();
                    if (delegateHandle.IsAllocated) delegateHandle.Free();
                }

                // Taken after the native call has returned.
                endTime = DateTime.UtcNow;

                try
                {
                    // Parse returned JSON
                    if (string.IsNullOrWhiteSpace(final))
                    {
                        _logger?.Error(0, "Native returned empty JSON result.", "CPUExtendedStressTaskWrapper");
                        // Empty or whitespace output is routed into the catch below, the same as
                        // malformed JSON.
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
                            // GetInt32 throws for fractions or values outside Int32. That lands in
                            // the parse catch with code 777995826, not -1.
                            returnCode = rcProp.GetInt32();
                        }
                        else if (rcProp.ValueKind == JsonValueKind.String && int.TryParse(rcProp.GetString(), out var tmpRc))
                        {
                            returnCode = tmpRc;
                        }
                        else
                        {
                            // A null, boolean or non-numeric string returnCode becomes -1, which
                            // can never match the success code.
                            returnCode = -1;
                        }
                    }
                    else
                    {
                        returnCode = -1;
                    }
                    // The null-forgiving operator means a null logger throws here, and the catch
                    // below then reports it as a parse failure.
                    _logger!.Normal(returnCode, $"CPU ExtendedStress Test completed with result: {final}", "CPUExtendedStressTaskWrapper");

                    // Parse the "returnMessage", "state", and "progress" from the JSON result into variables
                    returnMessage = root.TryGetProperty("returnMessage", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty;
                    // A missing state becomes "UNKNOWN", which falls through every comparison to
                    // testError.
                    string state = root.TryGetProperty("state", out var stateProp) ? stateProp.GetString() ?? "UNKNOWN" : "UNKNOWN";
                    // A non-numeric progress value throws and is reported as a parse failure.
                    int progressValue = root.TryGetProperty("progress", out var progProp) ? progProp.GetInt32() : 0;

                    // Success means native returned the exact success code and state says Completed, otherwise failure
                    stressTestSuccess = (returnCode == 226995701) && string.Equals(state, ExcecutionState.Completed.ToString(), StringComparison.OrdinalIgnoreCase);

                    // Create results for Vision
                    cpuExtendedStressResult = new CPUExtendedStressTaskResult
                    {
                        Success = stressTestSuccess,
                        Message = returnMessage,
                        ReturnCode = returnCode,
                        State = state,
                        Progress = progressValue
                    };

                    // Decide status: Success only if ReturnCode == 226995701, otherwise failure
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
                    _logger?.Error(0, "Error parsing CPU ExtendedStress Test JSON: " + ex.Message, "CPUExtendedStressTaskWrapper");
                    // Replaces any code already read from the JSON, so callers see this one code
                    // for every parse-stage failure.
                    returnCode = 777995826; // ERROR_FAILED_TO_PARSE_JSON
                    returnMessage = "Failed to parse native test result in the test wrapper.";
                    statusId = StatusId.testError;
                    cpuExtendedStressResult = new CPUExtendedStressTaskResult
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
                _logger!.Error(0, "Exception occurred in ExecuteAsync - Error to start Extended Stress Test: " + ex.Message, "CPUExtendedStressTaskWrapper");
                returnCode = 477995800; //ERROR_TEST_REJECTED;
                returnMessage = "Test not able to start";
                statusId = StatusId.testError;
                cpuExtendedStressResult = new CPUExtendedStressTaskResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = ExcecutionState.Faulted.ToString(),
                    Progress = 0
                };
            }

            return new CPUExtendedStressTaskResponse(
                this.cpuExtendedStressMetaData,
                startTime,
                endTime,
                statusId,
                returnCode,
                returnMessage,
                input.coreCount,
                cpuExtendedStressResult,
                "", "", null
            );
        }
    }

    /// <summary>
    /// Static identity and version for the extended stress diagnostic. The version comes from the
    /// executing assembly, or 1.0.0 when it has none.
    /// </summary>
    public class CPUExtendedStressTaskMetaData : ITaskMetaData
    {
        public string TaskName => "CPUExtendedStressTask";
        public string TaskDescription => "This diagnostic will run the CPU ExtendedStress Test on all cores of the CPU";
        /// <summary>Returns a unique identifer for this diagnostics test</summary>
        public Guid TaskGuid => new Guid("{1BFE44AD-08B3-4689-887D-21AF923171B5}");
        /// <summary>Returns the version of this diagnostic test</summary>
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
}
