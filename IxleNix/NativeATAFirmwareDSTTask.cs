/*
 * Runs a drive self-test through a native library and turns its JSON answer into a task response.
 * ExecuteAsync serializes the drive handle, drive type and test type, calls the native entry point
 * on a worker thread, and hands it a progress callback and a pinned cancel byte that a
 * cancellation-token registration sets. The answer's return code and state choose the status, and
 * its storageData fills the drive info. WMI drive data is added whatever the outcome. Failures at
 * each stage are caught and turned into fixed return codes instead of exceptions.
 */
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Diagnostics;
using HP.Vision.Models.CDX;
using HP.Vision.Utils.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxleNix
{
    /// <summary>
    /// The task's identity is fixed. TaskGuid builds a new Guid on each read, but always with the
    /// same value.
    /// </summary>
    public class NativeATAFirmwareDSTTaskMetaData : ITaskMetaData
    {
        public string TaskName => "ATAFirmwareDSTTask";
        public string TaskDescription => "Runs the drive's own self-test (DST) on the selected drive";
        public Guid TaskGuid => new Guid("{5D0E7C1A-9B2F-4E63-8A14-3C7B6F2D9E80}");
        /// <summary>
        /// Falls back to 1.0.0 when the executing assembly reports no version.
        /// </summary>
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }

    /// <summary>
    /// Calls into HPCDXTestsStorage.dll (native) to run the drive self-test, and returns the
    /// drive's information from the answer's storage data and from WMI.
    /// </summary>
    public class NativeATAFirmwareDSTTask : ICDXTask<DSTTestInput, DSTTaskResponse, ITaskMetaData>
    {
        /// <summary>
        /// Every log call in this class uses ?., so a null logger only silences logging here.
        /// </summary>
        private ILogger _logger;
        private readonly StorageDeviceInfo _device;
        public ITaskMetaData MetaData => dstMetaData;
        /// <summary>
        /// MetaData returns this same instance, and it is also the metadata stored in every
        /// response.
        /// </summary>
        public NativeATAFirmwareDSTTaskMetaData dstMetaData = new NativeATAFirmwareDSTTaskMetaData();

        // Callback delegate (native DLL will invoke)
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// The returned pointer is read as a UTF-16 string holding JSON. The cancel flag is the
        /// address of a byte that is set to 1 to request cancellation.
        /// </summary>
        [DllImport(@"HPCDXTestsStorage.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern IntPtr RunNonFusionDSTTest(
            string jsonInput,
            ProgressCallback progressCallback,
            IntPtr cancelFlag);

        public NativeATAFirmwareDSTTask(ILogger logger, StorageDeviceInfo device)
        {
            _logger = logger;
            _device = device;
        }

        /// <summary>
        /// Success needs the pass code and a Completed state; otherwise a cancel state or code gives
        /// Cancelled, Skipped state gives Skipped, and anything else gives Failed.
        /// </summary>
        public async Task<DSTTaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, DSTTestInput input)
        {
            _logger?.Normal(0, $"Entered ExecuteAsync() method with drive: {_device.DriveHandleStr}, test: {input.TestType}", "DSTTaskWrapper");
            DateTime startTime = DateTime.UtcNow;
            // endTime keeps this value when the test never starts, so such a response shows a
            // near-zero duration.
            DateTime endTime = DateTime.UtcNow;

            // Every path below assigns the status, so this initial Success is never returned as it
            // stands.
            StatusId cdxStatus = StatusId.Success;
            // Stays -1 when the answer has no returnCode or one that can't be read as an int.
            int returnCode = -1;
            string returnMessage = "Unknown";
            // Starts with only the handle and type. The native storage data and WMI fill in the
            // rest later.
            var driveInfo = new StorageDriveInfo { DriveHandleStr = _device.DriveHandleStr, DriveType = _device.DriveType };
            var driveInfoHelper = new DriveInfoHelper(_logger);
            try
            {
                // Exceptions thrown by the IProgress handler are logged here, so they never unwind
                // into the native code that invoked the callback.
                ProgressCallback dstProgCallback = (int p) =>
                {
                    try { progress?.Report(p); }
                    catch (Exception ex) { _logger?.Warn(0, "Progress callback error: " + ex.Message, "DSTTaskWrapper"); }
                };
                // The GCHandle keeps the delegate reachable for as long as native code may call
                // through its function pointer. It is freed only after the native call has
                // returned.
                GCHandle delegateHandle = GCHandle.Alloc(dstProgCallback);

                string final = string.Empty;
                byte cancelFlag = 0;
                // GCHandle.Alloc takes an object, so the byte is boxed. Native code and the
                // cancellation callback both use the pinned box's address, and the local
                // cancelFlag itself never changes.
                GCHandle cancelPin = GCHandle.Alloc(cancelFlag, GCHandleType.Pinned);
                IntPtr cancelPtr = cancelPin.AddrOfPinnedObject();
                // A default registration makes the Dispose in finally a no-op if Register throws
                // or never runs.
                CancellationTokenRegistration registration = default;

                try
                {
                    // If the token is already cancelled, Register runs the callback at once, so
                    // the flag is 1 before the native test starts.
                    registration = cancellationToken.Register(() =>
                    {
                        _logger?.Normal(0, "Cancellation requested → setting native cancel flag.", "DSTTaskWrapper");
                        Marshal.WriteByte(cancelPtr, 0, 1);
                    });

                    // dstType is sent as the enum's integer value; the property names are the keys
                    // sent to the native side.
                    string jsonInput = JsonSerializer.Serialize(new
                    {
                        driveHandle = _device.DriveHandleStr,
                        driveType = _device.DriveType,
                        dstType = (int)input.TestType
                    });
                    _logger?.Normal(0, "Starting DST with input: " + jsonInput, "DSTTaskWrapper");

                    // Task.Run keeps the blocking native call off the caller's thread. A null
                    // return pointer gives a null string, which the parse step treats as an empty
                    // result.
                    final = await Task.Run(() => Marshal.PtrToStringUni(RunNonFusionDSTTest(jsonInput, dstProgCallback, cancelPtr)));
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown. final stays empty, and the parse step below
                    // turns that into the wrapper error code 777995826.
                    _logger?.Error(0, $"Exception occurred during DST execution: {ex.Message}", "DSTTaskWrapper");
                }
                finally
                {
                    // The registration is disposed first. Dispose waits for a running callback, so
                    // nothing can write through cancelPtr after the pin is freed.
                    registration.Dispose();
                    if (cancelPin.IsAllocated)
                        cancelPin.Free();
                    if (delegateHandle.IsAllocated)
                        delegateHandle.Free();
                }

                endTime = DateTime.UtcNow;

                try
                {
                    // Null, empty or whitespace-only text fails here, and the catch below handles
                    // it like unparsable JSON.
                    if (string.IsNullOrWhiteSpace(final))
                    {
                        _logger?.Error(0, "Native returned empty JSON result.", "DSTTaskWrapper");
                        throw new InvalidDataException("Empty result from native test.");
                    }
                    using var doc = JsonDocument.Parse(final);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("returnCode", out var rcEl))
                    {
                        // Both a JSON number and a numeric string are accepted, so 236995701 and
                        // "236995701" give the same code. A number that doesn't fit an int makes
                        // GetInt32 throw into the parse catch.
                        if (rcEl.ValueKind == JsonValueKind.Number)
                            returnCode = rcEl.GetInt32();
                        else if (rcEl.ValueKind == JsonValueKind.String && int.TryParse(rcEl.GetString(), out var parsedRc))
                            returnCode = parsedRc;
                        else
                            returnCode = -1;
                    }
                    else
                        returnCode = -1;

                    // The native return code is passed as the log's event id.
                    _logger?.Normal(returnCode, "DST completed with result: " + final, "DSTTaskWrapper");
                    // A non-string returnMessage makes GetString throw, which gives the wrapper
                    // error code.
                    returnMessage = root.TryGetProperty("returnMessage", out var msgEl) ? (msgEl.GetString() ?? string.Empty) : string.Empty;
                    // The default "UNKNOWN" matches none of the states compared below, so a
                    // missing state ends as Failed unless the cancel code is present.
                    var state = root.TryGetProperty("state", out var stateEl) ? (stateEl.GetString() ?? "UNKNOWN") : "UNKNOWN";
                    // progress is only logged. A non-numeric value still throws and makes the
                    // whole result a wrapper error.
                    int progressInt = root.TryGetProperty("progress", out var prEl) ? prEl.GetInt32() : 0;
                    _logger?.Normal(0, $"DST state: {state}, progress: {progressInt}", "DSTTaskWrapper");

                    // The storage data's byte arrays come as arrays of numbers, which Newtonsoft reads.
                    if (root.TryGetProperty("storageData", out var sdEl) && sdEl.ValueKind == JsonValueKind.Object)
                    {
                        // Storage data that deserializes to null is skipped, and driveInfo keeps
                        // only its handle and type.
                        StorageData? storageData = Newtonsoft.Json.JsonConvert.DeserializeObject<StorageData>(sdEl.GetRawText());
                        if (storageData != null)
                        {
                            driveInfoHelper.CopyStorageDatatoDriveInfo(driveInfo, storageData);
                        }
                    }

                    // Both conditions are needed, and the state comparison ignores case. Code
                    // 236995701 with state "completed" gives Success, while the same code with any
                    // other state falls through to the checks below.
                    bool success = returnCode == 236995701 && string.Equals(state, ExcecutionState.Completed.ToString(), StringComparison.OrdinalIgnoreCase);
                    if (success)
                    {
                        cdxStatus = StatusId.Success;
                    }
                    else if (string.Equals(state, ExcecutionState.Cancelled.ToString(), StringComparison.OrdinalIgnoreCase)
                             || returnCode == 736995800) // Cancel code
                    {
                        // A Cancelled state or the cancel code alone is enough, whatever the other
                        // value is.
                        cdxStatus = StatusId.Cancelled;
                    }
                    else if (string.Equals(state, ExcecutionState.Skipped.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        cdxStatus = StatusId.Skipped;
                    }
                    else
                    {
                        // Any other state, including UNKNOWN, or a Completed state without the
                        // pass code, counts as Failed.
                        cdxStatus = StatusId.Failed;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Error(0, $"Error parsing DST JSON: {ex.Message}", "DSTTaskWrapper");
                    // Every exception in the parse block ends here, including an empty native
                    // result, an invalid JSON type and a deserialization error.
                    returnCode = 777995826; // wrapper error
                    returnMessage = "Failed to parse native test result in the test wrapper.";
                    cdxStatus = StatusId.Failed;
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the inner try blocks, for example from
                // GCHandle.Alloc or from the cleanup in finally.
                _logger?.Error(0, $"Exception occurred in ExecuteAsync - Error to start DST: {ex.Message}", "DSTTaskWrapper");
                returnCode = 477995800;
                returnMessage = "Test not able to start";
                cdxStatus = StatusId.Failed;
            }

            // Runs after every outcome caught above, so even a failed start returns WMI drive
            // details.
            driveInfoHelper.PopulateDriveInfoFromWmi(_device.DriveHandleStr, driveInfo);

            // The scan code, retest end time and issue description are empty, and there is no
            // telemetry event.
            return new DSTTaskResponse(
                dstMetaData,
                startTime,
                endTime,
                cdxStatus,
                returnCode,
                returnMessage,
                driveInfo,
                "",  // ScanCode
                "",  // RetestEndTime
                null,  // TelemetryEvent
                ""   // IssueDescription
                );
        }
    }
}
