/*
 * Runs the NPU stress test in the native HPCDXTestsNPU.dll and turns its JSON result into an
 * NPUStressTaskResponse. ExecuteAsync first points native loading for this assembly at the
 * dependency folder given in the input. It then calls the native test on a worker thread, passing
 * a progress callback and a pinned cancel byte that the cancellation token sets to 1. The returned
 * JSON's returnCode and status decide between success, cancellation and error, and an empty or
 * unreadable result becomes a fixed failure response. Dependency setup state is static, so every
 * instance in the process shares it.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using CDXCore;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using IXVEVO.Vision.Utils.Logging;
namespace TeldeNoNPU
{
    /// <summary>
    /// Creates a new NativeNPUStressTask on each call, using the given logger.
    /// </summary>
    public class NPUTaskFactory : INPUTaskFactory
    {
        public ICDXTask<NPUStressTestInput, NPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger) => new NativeNPUStressTask(logger);
    }
    public class NativeNPUStressTask : ICDXTask<NPUStressTestInput, NPUStressTaskResponse, ITaskMetaData>
    {
        private ILogger? _logger;
        /// <summary>
        /// Set only when SetNPUDependencyPath returns true; once set, later calls skip setup even
        /// if they pass a different path.
        /// </summary>
        private static bool _dependenciesInitialized = false;
        /// <summary>
        /// Read by ResolveDll; assigned before the resolver is registered and before the first
        /// native call, so the resolver sees it when the DLL is loaded.
        /// </summary>
        private static string? _resolvedDependencyPath = null;
        /// <summary>
        /// The resolver can be registered once per assembly, so a retried setup skips it.
        /// </summary>
        private static bool _resolverRegistered = false;

        /// <summary>
        /// Returns a pointer to a UTF-16 JSON string; the cancel flag argument is the address of
        /// the pinned byte set up in ExecuteAsync.
        /// </summary>
        [DllImport("HPCDXTestsNPU.dll", EntryPoint = "RunNonFusionNPUStressTest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RunNonFusionNPUStressTest(string jsonInput, ProgressCallback npuProgCallback, IntPtr cancelFlag);

        [DllImport("HPCDXTestsNPU.dll", EntryPoint = "SetNPUDependencyPath", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetNPUDependencyPath(string dependencyPath);

        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Returns a new metadata object on every access; the response is built from the
        /// npuStressMetaData field instead.
        /// </summary>
        public ITaskMetaData MetaData => new NPUStressTaskMetaData();
        public NPUStressTaskMetaData npuStressMetaData = new NPUStressTaskMetaData();
        public NativeNPUStressTask(ILogger logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// StdCall signature for the native progress callback, which receives one integer progress
        /// value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int progress);

        /// <summary>
        /// Initializes NPU native dependency resolution by pointing HPCDXTestsNPU.dll and nested
        /// native dependencies to the dependency path supplied with the test input.
        /// </summary>
        private void EnsureNPUDependenciesLoaded(string dependencyPath)
        {
            // After one successful setup the method returns at once, so the resolver and the
            // native dependency path keep the first folder for the life of the process.
            if (_dependenciesInitialized)
            {
                return;
            }

            // A missing, empty or whitespace path only logs a warning; the test still runs, and
            // the DLL then loads through default resolution.
            if (string.IsNullOrWhiteSpace(dependencyPath))
            {
                _logger?.Warn((int)StatusId.Default, "No NPU dependency path provided by client. Skipping dependency setup.", "NPUStressTaskWrapper");
                return;
            }

            if (!Directory.Exists(dependencyPath))
            {
                _logger?.Warn((int)StatusId.Default, $"NPU dependency folder not found: {dependencyPath}", "NPUStressTaskWrapper");
                return;
            }

            try
            {
                // Store resolved path so DLL resolver can use it
                _resolvedDependencyPath = dependencyPath;

                // Register a custom DLL import resolver that loads from our dependency path
                if (!_resolverRegistered)
                {
                    // The resolver covers every DllImport in this assembly, including the kernel32
                    // ones, but ResolveDll handles only HPCDXTestsNPU.dll and defers everything
                    // else. Registration has to come before the SetNPUDependencyPath call below,
                    // because that call can be the first to load the DLL.
                    NativeLibrary.SetDllImportResolver(typeof(NativeNPUStressTask).Assembly, ResolveDll);
                    _resolverRegistered = true;
                }

                // Also call the native function to set the dependency path for any secondary loads
                bool dependencyPathSet = SetNPUDependencyPath(dependencyPath);
                // A false return leaves _dependenciesInitialized unset, so the next ExecuteAsync
                // repeats setup; _resolverRegistered keeps the resolver from being registered
                // twice.
                if (dependencyPathSet)
                {
                    _logger?.Normal((int)StatusId.Default, $"NPU dependency path set successfully: {dependencyPath}", "NPUStressTaskWrapper");
                    _dependenciesInitialized = true;
                }
                else
                {
                    _logger?.Warn((int)StatusId.Default, $"SetNPUDependencyPath returned false for: {dependencyPath}", "NPUStressTaskWrapper");
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as the DLL failing to load, are logged and swallowed; the
                // native test call in ExecuteAsync then attempts its own load.
                _logger?.Error((int)StatusId.Default, $"Failed to set NPU dependency path: {ex.Message}", "NPUStressTaskWrapper");
            }
        }

        /// <summary>
        /// Custom DLL resolver that first checks our dependency path, then falls back to default resolution.
        /// </summary>
        private static IntPtr ResolveDll(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            // First, try to resolve from our dependency path
            if (string.Equals(libraryName, "HPCDXTestsNPU.dll", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(_resolvedDependencyPath))
            {
                // With dependency path D this loads D\HPCDXTestsNPU.dll; if the file is missing or
                // TryLoad fails, resolution falls through to the default search.
                var dllPath = Path.Combine(_resolvedDependencyPath, "HPCDXTestsNPU.dll");
                if (File.Exists(dllPath) && NativeLibrary.TryLoad(dllPath, out var handle))
                {
                    return handle;
                }
            }

            // Return IntPtr.Zero to let .NET use default resolution
            return IntPtr.Zero;
        }

        /// <summary>
        /// New unified NPU stress test overload. Accepts input and returns task response,
        /// invoking the native assembly and parsing its JSON result.
        /// </summary>
        public async Task<NPUStressTaskResponse> ExecuteAsync(
            CancellationToken cancellationToken,
            IProgress<int> progress,
            NPUStressTestInput input)
        {
            // Failures of the native call and of JSON parsing both end as a returned response with
            // a non-success status rather than a thrown exception. The steps run in order:
            // dependency setup, the native call on a worker thread, release of the rooted and
            // pinned handles, then parsing.
            _logger?.Normal((int)StatusId.Default, $"Entered ExecuteAsync() method with NPU Stress Test Duration: {input.DurationInSeconds} seconds", "NPUStressTaskWrapper");
            var startTime = DateTime.UtcNow;

            // Must run before the native call so the resolver and the native dependency path are
            // in place when HPCDXTestsNPU.dll is loaded.
            EnsureNPUDependenciesLoaded(input.DependencyPath);

            // Prepare unmanaged callback delegate
            var npuProgCallback = new ProgressCallback((p) =>
            {
                try
                {
                    // Exceptions from the progress handler are caught here so they do not
                    // propagate back through the native caller.
                    progress?.Report(p);
                }
                catch (Exception ex)
                {
                    _logger?.Warn((int)StatusId.Default, $"Progress callback error: {ex.Message}", "NPUStressTaskWrapper");
                }
            });

            // Roots the delegate so it is not collected while native code holds its function
            // pointer; it is freed only after the native call has returned.
            GCHandle delegateHandle = GCHandle.Alloc(npuProgCallback);
            string final = string.Empty;

            // Prepare cancellation handling.
            byte cancelByte = 0; // 0 = run, 1 = cancel requested

            // Pin the cancel byte so native code can safely read it.
            GCHandle cancelAddr = GCHandle.Alloc(cancelByte, GCHandleType.Pinned);
            IntPtr cancel = cancelAddr.AddrOfPinnedObject();

            // Register cancellation → flip native flag
            var registration = cancellationToken.Register(() =>
            {
                _logger?.Normal((int)StatusId.Default, "Cancellation requested → setting native cancel flag.", "NPUStressTaskWrapper");
                // Writes 1 into the pinned byte whose address was passed to the native test; this
                // can run on any thread once the token is cancelled.
                Marshal.WriteByte(cancel, 0, 1);
            });


            try
            {
                // Prepare input JSON
                var jsonInput = JsonSerializer.Serialize(new { input.DurationInSeconds });
                // The serialized input is a one-property object; a 60-second run gives
                // {"DurationInSeconds":60}.
                _logger?.Normal((int)StatusId.Default, $"Starting NPU Stress Test with input: {jsonInput}", "NPUStressTaskWrapper");

                // Run native NPU stress test on a background thread so the UI/host stays responsive.
                final = await Task.Run(() =>
                {
                    IntPtr resPtr = RunNonFusionNPUStressTest(jsonInput, npuProgCallback, cancel);
                    // The native result is read as a UTF-16 string; a null pointer yields null,
                    // which the parsing step treats as empty.
                    return Marshal.PtrToStringUni(resPtr);
                });
            }
            catch (Exception ex)
            {
                // After an exception, final stays empty, so the parsing below produces the fixed
                // parse-failure result.
                _logger?.Error((int)StatusId.Default, $"Exception occurred during NPU Stress Test execution: {ex.Message}", "NPUStressTaskWrapper");
            }
            finally
            {
                // The registration is disposed before the cancel byte is freed, so the
                // cancellation callback cannot write into released memory.
                registration.Dispose();
                if (cancelAddr.IsAllocated) cancelAddr.Free();
                if (delegateHandle.IsAllocated) delegateHandle.Free();
            }

            var endTime = DateTime.UtcNow;
            var resultStatus = StatusId.Default;
            // These defaults hold only until parsing; every path below overwrites resultStatus,
            // resultCode and resultMessage.
            int resultCode = -1;
            string resultMessage = "Unknown";
            bool success = false;
            NPUStressTaskResult result;

            // Parse returned JSON
            try
            {
                // Null, empty and whitespace results all go to the catch below and get the
                // parse-failure code.
                if (string.IsNullOrWhiteSpace(final))
                {
                    _logger?.Error((int)StatusId.Default, "Native returned empty JSON result.", "NPUStressTaskWrapper");
                    throw new InvalidDataException("Empty result from native test.");
                }

                using var doc = JsonDocument.Parse(final);
                var root = doc.RootElement;

                // returnCode can be an int; avoid calling GetString() on a numeric element.
                if (root.TryGetProperty("returnCode", out var rcEl))
                {
                    // A number is read with GetInt32, and a value outside Int32 range throws into
                    // the catch. A numeric string such as "42" gives 42. Any other kind, or a
                    // missing field, gives -1.
                    if (rcEl.ValueKind == JsonValueKind.Number)
                    {
                        resultCode = rcEl.GetInt32();
                    }
                    else if (rcEl.ValueKind == JsonValueKind.String && int.TryParse(rcEl.GetString(), out var parsed))
                    {
                        resultCode = parsed;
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
                // The parsed return code is used as the log status id, and the full raw JSON is
                // logged.
                _logger?.Normal(resultCode, "NPU Stress Test completed with result: " + final, "NPUStressTaskWrapper");

                // Missing fields default to "" or "UNKNOWN"; a field of the wrong JSON type, such
                // as a numeric state, makes GetString or GetInt32 throw and lands in the catch.
                resultMessage = root.TryGetProperty("returnMessage", out var rm) ? rm.GetString() ?? "" : "";
                var state = root.TryGetProperty("state", out var stEl) ? stEl.GetString() ?? "UNKNOWN" : "UNKNOWN";
                var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? "UNKNOWN" : "UNKNOWN";
                var progressValue = root.TryGetProperty("progress", out var prEl) ? prEl.GetInt32() : 0;

                // Success needs both the exact code 227995902 and a status of "Completed" in any
                // letter case; that code with status "Running" is not a success and maps to Error.
                success = resultCode == 227995902 && string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase);
                result = new NPUStressTaskResult
                {
                    Success = success,
                    Message = resultMessage,
                    ReturnCode = resultCode,
                    State = state,
                    Progress = progressValue
                };

                // Success maps to Default, a "Cancelled" status or code 725995804 maps to
                // Cancelled, and everything else, including code -1, maps to Error.
                if (success)
                {
                    resultStatus = StatusId.Default;
                }
                else if (string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase) || resultCode == 725995804)
                {
                    resultStatus = StatusId.Cancelled;
                }
                else
                {
                    resultStatus = StatusId.Error;
                }
            }
            catch (Exception ex)
            {
                // Any parse failure yields code 777995826, status Fail and state "ERROR", whatever
                // the native side reported.
                _logger?.Error((int)StatusId.Default, $"Error parsing NPU Stress Test JSON: {ex.Message}", "NPUStressTaskWrapper");
                // Provide a UTF-8, human-readable error message in the response so the
                // JSON returned to callers is not corrupted by invalid UTF-8 sequences.
                resultCode = 777995826;
                resultMessage = "Failed to parse native test result in the test wrapper.";
                resultStatus = StatusId.Fail;
                result = new NPUStressTaskResult
                {
                    Success = false,
                    Message = resultMessage,
                    ReturnCode = resultCode,
                    State = "ERROR",
                    Progress = 0
                };
            }

            // Built from the shared metadata field, the UTC start and end times of the whole run
            // including dependency setup, and the parsed or fallback result.
            return new NPUStressTaskResponse(
                npuStressMetaData,
                startTime,
                endTime,
                resultStatus,
                resultCode,
                resultMessage,
                result,
                "",
                "",
                null,
                ""
                );
        }
    }
}
