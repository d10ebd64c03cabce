/*
 * Runs a timed stress test against a Qualcomm QNN inference engine on one loop and reports the
 * outcome as an NPUStressTaskResponse. ExecuteAsync chooses the model folder, initializes a
 * QNNInferenceEngine with a model and backend file, and then awaits RunStressLoop on a thread-pool
 * task. The loop calls RunInference repeatedly, counting successes and failures and collecting
 * latencies. The result decides the return code: cancelled, failed if any inference failed, or
 * successful. Cancellation comes from the token or from Cancel, which sets _cancelFlag.
 */
using IXVEVO.Vision.Utils.Logging;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using CDXCore;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TeldeNoNPU.Managed;

/// <summary>
/// Factory for managed QNN NPU task (implements INPUTaskFactory).
/// </summary>
public class ManagedQNNNPUTaskFactory : INPUTaskFactory
{
    public CDXCore.Interfaces.ICDXTask<NPUStressTestInput, NPUStressTaskResponse, CDXCore.Interfaces.ITaskMetaData> GetTask(ILogger logger)
    {
        // Returns a new task instance on each call, so cancel flags and start times are not shared
        // between runs created by different calls.
        return new ManagedQNNNPUStressTask(logger);
    }
}

/// <summary>
/// Managed C# implementation of Qualcomm QNN NPU Stress Test.
/// </summary>
public class ManagedQNNNPUStressTask : CDXCore.Interfaces.ICDXTask<NPUStressTestInput, NPUStressTaskResponse, CDXCore.Interfaces.ITaskMetaData>
{
    public CDXCore.Interfaces.ITaskMetaData MetaData => _metaData;

    private readonly CDXCore.Interfaces.ITaskMetaData _metaData = new NPUStressTaskMetaData();
    private readonly ILogger _logger;
    private int _cancelFlag = 0;
    private DateTime _startTime;

    // QNN model constants
    private const string MODEL_FILE = "Inception_v3_quantizedx64.dll";
    /// <summary>
    /// Passed to the engine together with the model file name; both are resolved against the chosen
    /// data directory by Initialize.
    /// </summary>
    private const string BACKEND_FILE = "QnnHtpx64.dll";
    public ManagedQNNNPUStressTask(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Never throws for run failures: every exception is caught and turned into a response with a
    /// return code and status.
    /// </summary>
    public async Task<NPUStressTaskResponse> ExecuteAsync(
        CancellationToken cancellationToken,
        IProgress<int> progress,
        NPUStressTestInput input)
    {
        _startTime = DateTime.UtcNow;
        _cancelFlag = 0;
        int returnCode = 995909001;
        string statusMessage = "Unknown error";
        bool success = false;
        StatusId status = StatusId.Error;
        int currentProgress = 0;

        try
        {
            _logger?.Normal(0, "Starting Managed QNN NPU Stress Test (C# P/Invoke)", "ManagedQNNStress");

            string dataDir = input.DependencyPath;
            
            // Use the Models/Qualcomm subfolder if it holds the model
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                string sub = Path.Combine(dataDir, "Models", "Qualcomm");
                // Example: with DependencyPath "D:\deps", "D:\deps\Models\Qualcomm" is used only
                // if it holds the model file; otherwise "D:\deps" is used directly.
                if (Directory.Exists(sub) && File.Exists(Path.Combine(sub, MODEL_FILE)))
                {
                    dataDir = sub;
                }
            }

            // An empty or missing directory throws here, and the general catch turns it into
            // return code 999001 with StatusId.Error.
            if (string.IsNullOrWhiteSpace(dataDir) || !Directory.Exists(dataDir))
            {
                throw new DirectoryNotFoundException($"QNN NPU model directory not found: {dataDir}");
            }

            _logger?.Normal(0, $"Using QNN data directory: {dataDir}", "ManagedQNNStress");

            // Initialize the managed QNN inference engine
            using var inferenceEngine = new QNNInferenceEngine(_logger);
            // The engine lives until the try block exits, which is after the awaited stress loop
            // returns, so it is not disposed while inferences run.
            inferenceEngine.Initialize(dataDir, MODEL_FILE, BACKEND_FILE);

            _logger?.Normal(0, "QNN NPU Session initialized successfully", "ManagedQNNStress");

            // Example: 20 seconds gives 20000 ms; 0 or a negative value gives the 30000 ms
            // default.
            int durationMs = input.DurationInSeconds > 0 ? input.DurationInSeconds * 1000 : 30000;
            // One worker, so inferences on the engine never overlap.
            int threadCount = 1;

            _logger?.Normal(0, $"Running stress test for {durationMs / 1000}s with {threadCount} thread(s)", "ManagedQNNStress");

            // Run stress test
            var result = await Task.Run(() => RunStressLoop(inferenceEngine, durationMs, threadCount, cancellationToken, (p) => 
            {
                // Holds the last percentage from the loop; the final 100 reported below does not
                // go through this callback, so the returned Progress keeps the loop's last value.
                currentProgress = p;
                progress?.Report(p);
            }), cancellationToken);

            // Cancellation wins over failures, so a cancelled run reports as cancelled even if
            // some inferences failed.
            if (cancellationToken.IsCancellationRequested || _cancelFlag != 0)
            {
                returnCode = 725995801; // STRESS_TEST_CANCELLED
                statusMessage = "NPU Stress Test was cancelled";
                status = StatusId.Cancelled;
            }
            else if (result.FailedInferences > 0)
            {
                // A single failure makes the run an error, whatever the number of successes.
                returnCode = 999001;
                statusMessage = $"QNN NPU Stress Test failed: {result.FailedInferences} inferences failed, {result.TotalInferences} succeeded";
                status = StatusId.Error;
            }
            else
            {
                returnCode = 227995902; // STRESS_TEST_SUCCESSFUL
                statusMessage = $"QNN NPU Stress Test completed. Inferences: {result.TotalInferences}, Avg: {result.AverageLatencyMs:F2}ms";
                success = true;
                status = StatusId.Success;
            }
            _logger?.Normal(0, statusMessage, "ManagedQNNStress");
        }
        catch (OperationCanceledException)
        {
            returnCode = 725995801;
            statusMessage = "NPU Stress Test was cancelled";
            status = StatusId.Cancelled;
            _logger?.Normal(0, statusMessage, "ManagedQNNStress");
        }
        catch (Exception ex)
        {
            returnCode = 999001;
            statusMessage = $"QNN NPU Stress Test failed: {ex.Message}";
            status = StatusId.Error;
            _logger?.Error(returnCode, statusMessage + "\n" + ex.StackTrace, "ManagedQNNStress");
        }

        // Reported on every path, including errors thrown before the loop started.
        progress?.Report(100);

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

    private class StressResult
    {
        public int TotalInferences { get; set; }
        public int FailedInferences { get; set; }
        public double AverageLatencyMs { get; set; }
        public double MinLatencyMs { get; set; }
        public double MaxLatencyMs { get; set; }
    }

    /// <summary>
    /// Runs one loop on the current thread until the duration elapses or cancellation is seen. It
    /// calls RunInference, times each call and reports whole-percent progress. Interlocked counters
    /// and a ConcurrentBag are used for the tallies even though only this loop writes them.
    /// </summary>
    private StressResult RunStressLoop(QNNInferenceEngine engine, int durationMs, int threadCount, CancellationToken token, Action<int> progressCallback)
    {
        var result = new StressResult();
        var stopwatch = Stopwatch.StartNew();
        var latencies = new ConcurrentBag<double>();
        int lastProgress = 0;

        int totalInferences = 0;
        int failedInferences = 0;

        try
        {
            _logger?.Normal(0, "Thread 0 started", "ManagedQNNStress");
            // Checked only between inferences, so a long RunInference call can run past durationMs
            // or past a cancel request.
            while (stopwatch.ElapsedMilliseconds < durationMs && !token.IsCancellationRequested && _cancelFlag == 0)
            {
                try 
                {
                    var inferenceSw = Stopwatch.StartNew();
                    // Actual QNN NPU inference call
                    engine.RunInference();
                    inferenceSw.Stop();
                    
                    double latency = inferenceSw.Elapsed.TotalMilliseconds;
                    latencies.Add(latency);
                    
                    Interlocked.Increment(ref totalInferences);

                    // Update progress
                    int prog = (int)(stopwatch.ElapsedMilliseconds * 100 / durationMs);
                    // Example: 9500 ms elapsed of 20000 gives 9500*100/20000 = 47; each percentage
                    // is reported once, and values above 100 from overrunning the duration are
                    // skipped.
                    if (prog != lastProgress && prog <= 100)
                    {
                        lastProgress = prog;
                        progressCallback(prog);
                        _logger?.Normal(0, $"{prog}% Progress completed", "ManagedQNNStress");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are counted and logged, add no latency sample, and do not stop the
                    // loop; any failure fails the run.
                    Interlocked.Increment(ref failedInferences);
                    _logger?.Normal(0, $"Inference failed: {ex.Message}", "ManagedQNNStress");
                }
            }
            _logger?.Normal(0, "Thread 0 completed", "ManagedQNNStress");
        }
        catch (OperationCanceledException) { }

        // Counts read after the loop ends, when no other writer remains.
        result.TotalInferences = totalInferences;
        result.FailedInferences = failedInferences;

        var latArray = latencies.ToArray();
        // With no successful inference, the latency fields stay at their default of 0.
        if (latArray.Length > 0)
        {
            result.AverageLatencyMs = latArray.Average();
            result.MinLatencyMs = latArray.Min();
            result.MaxLatencyMs = latArray.Max();
        }

        return result;
    }

    /// <summary>
    /// Stops the current run; the next ExecuteAsync clears the flag.
    /// </summary>
    public void Cancel()
    {
        // Written atomically because it is set from another thread while the loop reads it; the
        // loop stops before its next inference.
        Interlocked.Exchange(ref _cancelFlag, 1);
    }
}
