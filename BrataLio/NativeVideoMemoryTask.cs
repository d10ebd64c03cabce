/*
 * Runs the native video memory test as a CDX task and maps its JSON reply to a video memory
 * response. ExecuteAsync passes a progress callback and a pinned cancel byte's address to the
 * native entry point on a worker thread. It then reads success, message, state, progress,
 * logReturnMessage and an optional videoData object from the reply. Status comes from the success
 * flag and the state alone; the return code is only recorded. The cancel byte and the callback
 * handle must stay allocated until the native call returns. A nested class supplies the task's
 * metadata.
 */
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.VideoBL;
using Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics;
using HP.Vision.Utils.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrataLio
{
    /// <summary>
    /// Represents a wrapper class for integrating native video memory diagnostic functionality
    /// into a CDX-compatible task for execution and telemetry management.
    /// </summary>
    public class NativeVideoMemoryTask : ICDXTask<object, DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse, ITaskMetaData>
    {
        /// <summary>
        /// May be null; every log call uses the null-conditional operator, so a null logger only
        /// silences logging.
        /// </summary>
        private ILogger _logger;
        public ITaskMetaData MetaData => videoMemoryMetaData;
        /// <summary>
        /// One metadata instance, returned by MetaData and passed into every response this task
        /// builds.
        /// </summary>
        public VideoMemoryTaskMetaData videoMemoryMetaData = new VideoMemoryTaskMetaData();

        // Callback delegate (native DLL will invoke)
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);


        /// <summary>
        /// Takes only the progress callback and the cancel byte's address, with no input from the
        /// caller; the returned pointer is read as a UTF-16 JSON result string.
        /// </summary>
        [DllImport(@"HPCDXTestsVideo.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr RunNonFusionVideoMemoryTest(
            ProgressCallback progressCallback,
            IntPtr cancelFlag);

        public NativeVideoMemoryTask(ILogger logger)
        {
            _logger = logger;
        }

    #region Implementation of ICDXTask

    /// <summary>
    /// The input argument is never read.
    /// </summary>
    public async Task<DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, object input)
    {
        _logger?.Normal(0, "Entered ExecuteAsync() for Video Memory Test", "VideoMemoryTaskWrapper");
        DateTime startTime = DateTime.UtcNow;
        // Starts equal to startTime, so a run that fails before the native call reports zero
        // duration.
        DateTime endTime = startTime;

        StatusId cdxStatus = StatusId.Success;
        int returnCode = -1;
        string returnMessage = "Unknown";
        // Placeholder result; the success path and both catch blocks each replace it before the
        // response is built.
        VideoMemoryTaskResult taskResult = new VideoMemoryTaskResult
        {
            Success = false,
            Message = string.Empty,
            ReturnCode = -1,
            State = "UNKNOWN",
            Progress = 0
        };

        try
        {
            // Prepare native progress callback
            ProgressCallback videoMemoryProgCallback = (int p) =>
            {
                // Exceptions from the reporter are caught and logged so they do not propagate back
                // into the native code that invoked the callback.
                try { progress?.Report(p); }
                catch (Exception ex) { _logger?.Warn(0, "Progress callback error: " + ex.Message, "VideoMemoryTaskWrapper"); }
            };

            // A normal, unpinned handle keeps the delegate reachable, so the garbage collector
            // cannot reclaim it while native code still holds its function pointer.
            GCHandle delegateHandle = GCHandle.Alloc(videoMemoryProgCallback);

            string final = string.Empty;
            byte cancelFlag = 0;
            // Allocating the handle boxes a copy of cancelFlag, so cancellation writes go to the
            // pinned box through cancelPtr, not to the local; pinning keeps that address fixed for
            // native code.
            GCHandle cancelPin = GCHandle.Alloc(cancelFlag, GCHandleType.Pinned);
            IntPtr cancelPtr = cancelPin.AddrOfPinnedObject();
            CancellationTokenRegistration registration = default;

            // The registration is made before the native call starts; if the token is already
            // cancelled, Register runs the callback at once, so the flag is already set when the
            // test begins.
            try
            {
                // First register the cancellation callback. It responds by writing the native cancel flag.
                registration = cancellationToken.Register(() =>
                {
                    _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "VideoMemoryTaskWrapper");
                    // direct write to the 0 or 1 byte; native polls it
                    Marshal.WriteByte(cancelPtr, 0, 1);
                });

                _logger?.Normal(0, "Starting Video Memory Test", "VideoMemoryTaskWrapper");
                // The blocking native call runs on a thread-pool thread. The token is not passed
                // to Task.Run, so cancellation reaches the test only through the native flag.
                final = await Task.Run(() =>
                {
                    var resultPtr = RunNonFusionVideoMemoryTest(videoMemoryProgCallback, cancelPtr);
                    // A null result pointer becomes a null string, which the empty-result check
                    // below turns into a parse failure.
                    return Marshal.PtrToStringUni(resultPtr);
                });
            }
            catch (Exception ex)
            {
                // Execution errors are logged and passed on, so the run is reported as not able to
                // start.
                _logger?.Error(0, $"Exception occurred during Video Memory Test execution: {ex.Message}", "VideoMemoryTaskWrapper");
                // The rethrow lands in the outer catch, which reports code -1 with status Failed.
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
            

            // Reached only after the native call returns; earlier failures keep the end time equal
            // to the start time.
            endTime = DateTime.UtcNow;

            // Parse JSON result from native library
            try
            {
                if (string.IsNullOrWhiteSpace(final))
                {
                    _logger?.Error(0, "Native returned empty JSON result.", "VideoMemoryTaskWrapper");
                    // Caught by the parse catch below, so an empty or null reply ends with status
                    // Skipped.
                    throw new InvalidDataException("Empty result from native test.");
                }
                // Parse returnCode first (for classification)
                using var doc = JsonDocument.Parse(final);
                var root = doc.RootElement;

                // returnCode: number or string -> normalize to int
                if (root.TryGetProperty("returnCode", out var rcEl))
                {
                    // Example: 42 and "42" both give 42, while "abc", true or a missing field give
                    // -1. A non-integer number or one outside the Int32 range makes GetInt32 throw
                    // and ends in the parse-failure branch.
                    if (rcEl.ValueKind == JsonValueKind.Number)
                        returnCode = rcEl.GetInt32();
                    else if (rcEl.ValueKind == JsonValueKind.String && int.TryParse(rcEl.GetString(), out var parsedRc))
                        returnCode = parsedRc;
                    else
                        returnCode = -1;
                }
                else
                    returnCode = -1;

                // The full reply is logged, with the normalized return code as the log's code
                // argument.
                _logger?.Normal(returnCode, "Video Memory Test completed with result: " + final, "VideoMemoryTaskWrapper");
                // Parse other fields
                bool success = root.TryGetProperty("success", out var successEl) && successEl.GetBoolean();
                // This reply carries its text under "message", where the GPU stress reply uses
                // "returnMessage".
                returnMessage = root.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? string.Empty) : string.Empty;
                var state = root.TryGetProperty("state", out var stateEl) ? (stateEl.GetString() ?? "UNKNOWN") : "UNKNOWN";
                int progressInt = root.TryGetProperty("progress", out var prEl) ? prEl.GetInt32() : 0;
                var returnLogMessage = root.TryGetProperty("logReturnMessage", out var lrmEl) ? (lrmEl.GetString() ?? string.Empty) : string.Empty; //only for Memory test
                // Stays empty when videoData is absent, which skips the deserialization below.
                string videoDataString = string.Empty;
                
                if (root.TryGetProperty("videoData", out var vidDataEl))
                { //  only for Memory test
                    // The raw text of a JSON null is "null", which passes the whitespace check
                    // below; Deserialize then returns null and VideoData stays unset.
                    videoDataString = vidDataEl.GetRawText();
                }

                taskResult = new VideoMemoryTaskResult
                {
                    Success = success,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    ReturnLogMessage = returnLogMessage,
                    State = state,
                    Progress = progressInt,
                };

                // Deserialize videoData if present and populate VideoData object (only for Memory test)
                if (!string.IsNullOrWhiteSpace(videoDataString))
                {
                    try
                    {
                        // Case-insensitive matching lets keys that differ from the property names
                        // only in letter case still bind.
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var videoData = JsonSerializer.Deserialize<VideoMemoryVideoData>(videoDataString, options);

                        if (videoData != null)
                        {
                            taskResult.VideoData = videoData;
                            _logger?.Normal(0, $"VideoData populated: AdapterName={videoData.AdapterName}, DUID={videoData.DUID}", "VideoMemoryTaskWrapper");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed videoData only logs a warning; the rest of the result and
                        // the status are kept.
                        _logger?.Warn(0, $"Failed to deserialize videoData JSON: {ex.Message}", "VideoMemoryTaskWrapper");
                    }
                }

                // Example: success true with state CANCELLED still gives Success; success false
                // with "cancelled" gives Cancelled; false with any other state, FAILED included,
                // gives Error.
                if (success)
                {
                    cdxStatus = StatusId.Success;
                }
                else if (string.Equals(state, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                {
                    cdxStatus = StatusId.Cancelled;
                }
                else
                {
                    cdxStatus = StatusId.Error;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(0, $"Error parsing Video Memory Test JSON: {ex.Message}", "VideoMemoryTaskWrapper");
                returnCode = -1;
                returnMessage = "Failed to parse native test result in the test wrapper.";
                // An empty or unreadable reply is reported as Skipped with code -1 and state
                // ERROR, while a start failure below is reported as Failed.
                cdxStatus = StatusId.Skipped;
                taskResult = new VideoMemoryTaskResult
                {
                    Success = false,
                    Message = returnMessage,
                    ReturnCode = returnCode,
                    State = "ERROR",
                    Progress = 0
                };
            }
        }
        catch (Exception ex)
        {
            // Reached from setup exceptions or the rethrown native-call exception. Its code -1
            // equals the parse-failure code, so only the status and message distinguish the two
            // cases.
            _logger?.Error(0, $"Exception occurred in ExecuteAsync - Error to start Video Memory Test: {ex.Message}", "VideoMemoryTaskWrapper");
            returnCode = -1;
            returnMessage = "Test not able to start";
            cdxStatus = StatusId.Failed;
            taskResult = new VideoMemoryTaskResult
            {
                Success = false,
                Message = returnMessage,
                ReturnCode = returnCode,
                State = "ERROR",
                Progress = 0
            };
        }
        // startTime is always the entry time; endTime differs from it only when the native call
        // completed.
        return new DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse(
            videoMemoryMetaData,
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

        /// <summary>
        /// Fixed name, description and identifier for this task; the version comes from the
        /// assembly holding this code, or 1.0.0 when that assembly has none.
        /// </summary>
        public class VideoMemoryTaskMetaData : ITaskMetaData
        {
            public string TaskName => "VideoMemoryTask";

            public string TaskDescription => "Performs a GPU video memory validation test.";

            public Guid TaskGuid => new Guid("{7F4C9C3A-3D88-49A4-8D7F-8B28F28C11AA}");

            public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        }
    }
}
