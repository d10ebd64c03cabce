/*
 * Runs a timed stress test on an AMD NPU and turns the outcome into an NPUStressTaskResponse.
 * ExecuteAsync picks the model folder and picks an XCLBIN overlay from the WMI processor name. It
 * then initializes an AMDInferenceEngine and hands it to RunStressLoop on a thread-pool task.
 * RunStressLoop runs three parallel workers that call RunInference until the duration runs out.
 * Their counts and latencies come back in a StressResult, which ExecuteAsync maps to a return code
 * and status. Cancellation is read from the token and from _cancelFlag, which is reset at the
 * start of each run.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using CDXCore;
using CDXCore.Interfaces;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using IXVEVO.Vision.Utils.Logging;

namespace TeldeNoNPU.Managed;

/// <summary>
/// Managed C# implementation of AMD NPU Stress Test using ONNX Runtime with Vitis AI.
/// </summary>
public class ManagedAMDNPUStressTask : ICDXTask<NPUStressTestInput, NPUStressTaskResponse, ITaskMetaData>
{
    public ITaskMetaData MetaData => _metaData;

    /// <summary>
    /// Created once per task instance; the same object is exposed through MetaData and passed into
    /// every response.
    /// </summary>
    private readonly NPUStressTaskMetaData _metaData = new();
    private readonly ILogger _logger;
    /// <summary>
    /// The default overlay file name, replaced at run time for matching CPUs; it is not reset at
    /// the start of ExecuteAsync, so once replaced it stays for later runs of this instance.
    /// </summary>
    private string _xclbinFile = "AMD_AIE2P_Nx4_Overlay.xclbin";
    private DateTime _startTime;
    /// <summary>
    /// Read by the worker loop condition and by the result check; ExecuteAsync sets it back to 0
    /// before each run.
    /// </summary>
    private int _cancelFlag = 0;

    // NPU model files
    private const string MODEL_FILE = "resnet.qdq.U8S8.onnx";
    private const string CONFIG_FILE = "vaip_config.json";
    private const string IMAGE_FILE = "frog.png";

    public ManagedAMDNPUStressTask(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Does not throw for run failures: cancellation and any other exception are caught and turned
    /// into a response, so callers learn the outcome from the status and return code.
    /// </summary>
    public async Task<NPUStressTaskResponse> ExecuteAsync(
        CancellationToken cancellationToken,
        IProgress<int> progress,
        NPUStressTestInput input)
    {
        _startTime = DateTime.UtcNow;
        _cancelFlag = 0;
        int returnCode = -1;
        string statusMessage = "Unknown";
        bool success = false;
        StatusId status = StatusId.Error;
        int currentProgress = 0;
        
        try
        {
            _logger?.Normal(0, "Starting Managed AMD NPU Stress Test (C# VitisAI)", "ManagedAMDNPUStress");
            
            string dataDir = input.DependencyPath;
            
            // Use the Models/AMD subfolder if it holds the model
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                string sub = Path.Combine(dataDir, "Models", "AMD");
                // Example: with DependencyPath "D:\deps", "D:\deps\Models\AMD" is used only if it
                // contains the model file; otherwise "D:\deps" itself is used.
                if (Directory.Exists(sub) && File.Exists(Path.Combine(sub, MODEL_FILE)))
                {
                    dataDir = sub;
                }
            }

            // An empty path or a missing folder throws here; the general catch below turns that
            // into return code 999001 with StatusId.Error.
            if (string.IsNullOrWhiteSpace(dataDir) || !Directory.Exists(dataDir))
            {
                throw new DirectoryNotFoundException($"AMD NPU model directory not found: {dataDir}");
            }

            _logger?.Normal(0, $"Using AMD data directory: {dataDir}", "ManagedAMDNPUStress");
            
            // Detect CPU to select correct XCLBIN (for Phoenix/8845HS which uses 1x4.xclbin)
            string cpuName = GetCpuName();
            // Contains is case-sensitive, and a processor name of "Unknown CPU" matches none of
            // these, so the default overlay stays.
            if (cpuName.Contains("8845HS") || cpuName.Contains("Phoenix") || cpuName.Contains("Hawk"))
            {
                _xclbinFile = "1x4.xclbin";
            }
            _logger?.Normal(0, $"CPU detected: {cpuName}. Using XCLBIN: {_xclbinFile}", "ManagedAMDNPUStress");

            // Initialize the managed AMD inference engine
            using var inferenceEngine = new AMDInferenceEngine(_logger);
            // The engine is disposed when the try block exits, which happens only after the
            // awaited stress loop has returned.
            inferenceEngine.Initialize(dataDir, MODEL_FILE, CONFIG_FILE, _xclbinFile, IMAGE_FILE);

            _logger?.Normal(0, "AMD NPU Session initialized successfully", "ManagedAMDNPUStress");

            // Example: 45 seconds gives 45000 ms; 0 or a negative value falls back to 30000 ms.
            int durationMs = input.DurationInSeconds > 0 ? input.DurationInSeconds * 1000 : 30000;
            // All three workers share this one engine instance and call RunInference on it
            // concurrently.
            int threadCount = 3;

            _logger?.Normal(0, $"Running stress test for {durationMs / 1000}s with {threadCount} thread(s)", "ManagedAMDNPUStress");

            // Run stress test
            var result = await Task.Run(() => RunStressLoop(inferenceEngine, durationMs, threadCount, cancellationToken, (p) => 
            {
                // Holds the last value reported by the loop; after a run that ends normally this
                // is 100, because RunStressLoop always reports 100 at the end.
                currentProgress = p;
                progress?.Report(p);
            }), cancellationToken);

            // Cancellation takes precedence over failed inferences, so a cancelled run is reported
            // as cancelled even if some inferences failed.
            if (cancellationToken.IsCancellationRequested || _cancelFlag != 0)
            {
                returnCode = 725995801; // STRESS_TEST_CANCELLED
                statusMessage = "NPU Stress Test was cancelled";
                status = StatusId.Cancelled;
            }
            else if (result.FailedInferences > 0)
            {
                // A single failed inference fails the whole run, even when every other inference
                // succeeded.
                returnCode = 999001;
                statusMessage = $"AMD NPU Stress Test failed: {result.FailedInferences} inferences failed, {result.TotalInferences} succeeded";
                status = StatusId.Error;
            }
            else
            {
                returnCode = 227995902; // STRESS_TEST_SUCCESSFUL
                statusMessage = $"AMD NPU Stress Test completed. Inferences: {result.TotalInferences}, Avg: {result.AverageLatencyMs:F2}ms";
                success = true;
                status = StatusId.Success;
            }
            _logger?.Normal(returnCode, statusMessage, "ManagedAMDNPUStress");
        }
        catch (OperationCanceledException)
        {
            returnCode = 725995801;
            statusMessage = "NPU Stress Test was cancelled";
            status = StatusId.Cancelled;
            _logger?.Warn(returnCode, statusMessage, "ManagedAMDNPUStress");
        }
        catch (Exception ex)
        {
            returnCode = 999001;
            statusMessage = $"AMD NPU Stress Test failed: {ex.Message}";
            status = StatusId.Error;
            _logger?.Error(returnCode, statusMessage + "\n" + ex.StackTrace, "ManagedAMDNPUStress");
        }
        
        // State is "Error" for every run that is not a success, including cancelled ones.
        var taskResult = new NPUStressTaskResult
        {
            Success = success,
            Message = statusMessage,
            ReturnCode = returnCode,
            State = success ? "Completed" : "Error",
            Progress = currentProgress
        };
        
        return new NPUStressTaskResponse(
            _metaData,
            _startTime,
            DateTime.UtcNow,
            status,
            returnCode,
            statusMessage,
            taskResult,
            string.Empty,
            string.Empty,
            null,
            string.Empty);
    }

    /// <summary>
    /// Totals and latency statistics from one stress run; the latency fields stay 0 when no
    /// inference succeeded.
    /// </summary>
    private class StressResult
    {
        public int TotalInferences { get; set; }
        public int FailedInferences { get; set; }
        public double AverageLatencyMs { get; set; }
        public double MinLatencyMs { get; set; }
        public double MaxLatencyMs { get; set; }
    }

    /// <summary>
    /// Starts threadCount workers that each loop until the duration elapses or cancellation is
    /// seen. The workers count successes and failures with Interlocked and collect the latency of
    /// each success. When they finish, it reports 100% and computes the statistics.
    /// </summary>
    private StressResult RunStressLoop(AMDInferenceEngine engine, int durationMs, int threadCount, CancellationToken token, Action<int> progressCallback)
    {
        var result = new StressResult();
        var stopwatch = Stopwatch.StartNew();
        var latencies = new ConcurrentBag<double>();
        int lastProgress = 0;

        int totalInferences = 0;
        int failedInferences = 0;

        // If the token is cancelled, Parallel.For throws OperationCanceledException, which is
        // swallowed below so the partial counts are still returned.
        var options = new ParallelOptions { MaxDegreeOfParallelism = threadCount, CancellationToken = token };
        
        try
        {
            Parallel.For(0, threadCount, options, threadId =>
            {
                _logger?.Normal(0, $"Thread {threadId} started", "ManagedAMDNPUStress");
                // The condition is checked only between inferences, so an inference already
                // running finishes and the run can exceed durationMs by about one inference
                // latency.
                while (stopwatch.ElapsedMilliseconds < durationMs && !token.IsCancellationRequested && _cancelFlag == 0)
                {
                    try 
                    {
                        var inferenceSw = Stopwatch.StartNew();
                        // Actual AMD NPU inference call
                        engine.RunInference();
                        inferenceSw.Stop();
                        
                        double latency = inferenceSw.Elapsed.TotalMilliseconds;
                        // A ConcurrentBag is used because all workers add samples at the same
                        // time.
                        latencies.Add(latency);
                        
                        Interlocked.Increment(ref totalInferences);

                        if (threadId == 0) // Only the first worker reports progress
                        {
                            // Example: 12345 ms elapsed of 30000 gives 12345*100/30000 = 41; the
                            // same percentage is reported only once, and values above 100 from
                            // overrunning the duration are skipped.
                            int prog = (int)(stopwatch.ElapsedMilliseconds * 100 / durationMs);
                            if (prog != lastProgress && prog <= 100)
                            {
                                lastProgress = prog;
                                progressCallback(prog);
                                _logger?.Normal(0, $"{prog}% Progress completed", "ManagedAMDNPUStress");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failed calls add no latency sample and do not stop the worker; only
                        // worker 0 logs them.
                        Interlocked.Increment(ref failedInferences);
                        if (threadId == 0)
                        {
                            _logger?.Warn(0, "Inference failed: " + ex.Message, "ManagedAMDNPUStress");
                        }
                    }
                }
                _logger?.Normal(0, $"Thread {threadId} finished", "ManagedAMDNPUStress");
            });
        }
        catch (OperationCanceledException) { }
        
        // Reported on every return path, including after cancellation.
        progressCallback(100);
        result.TotalInferences = totalInferences;
        result.FailedInferences = failedInferences;

        var latArray = latencies.ToArray();
        // With no successful inference, the averages are not computed and the latency fields keep
        // their default of 0.
        if (latArray.Length > 0)
        {
            result.AverageLatencyMs = latArray.Average();
            result.MinLatencyMs = latArray.Min();
            result.MaxLatencyMs = latArray.Max();
        }

        return result;
    }

    private string GetCpuName()
    {
        // Only the Name of the first Win32_Processor row is used; a null Name gives "Unknown CPU".
        using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
        using ManagementObjectCollection processors = searcher.Get();
        foreach (ManagementObject queryObj in processors)
        {
            using (queryObj)
            {
                return queryObj["Name"]?.ToString() ?? "Unknown CPU";
            }
        }
        // Reached only when the query returns no processor rows.
        return "Unknown CPU";
    }

}
