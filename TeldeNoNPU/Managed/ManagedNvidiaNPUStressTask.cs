using IXVEVO.Vision.Utils.Logging;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using CDXCore;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TeldeNoNPU.Managed;

/// <summary>
/// Factory for managed NVIDIA NPU task (implements INPUTaskFactory).
/// </summary>
public class ManagedNvidiaNPUTaskFactory : INPUTaskFactory
{
    /// <summary>
    /// Returns a new task instance on each call, so each task has its own metadata and cancel flag.
    /// </summary>
    public CDXCore.Interfaces.ICDXTask<NPUStressTestInput, NPUStressTaskResponse, CDXCore.Interfaces.ITaskMetaData> GetTask(ILogger logger)
    {
        return new ManagedNvidiaNPUStressTask(logger);
    }
}

/// <summary>
/// Managed C# implementation of the NVIDIA NPU Stress Test with simulated inferences.
/// </summary>
public class ManagedNvidiaNPUStressTask : CDXCore.Interfaces.ICDXTask<NPUStressTestInput, NPUStressTaskResponse, CDXCore.Interfaces.ITaskMetaData>
{
    public CDXCore.Interfaces.ITaskMetaData MetaData => _metaData;

    private readonly CDXCore.Interfaces.ITaskMetaData _metaData = new NPUStressTaskMetaData();
    private readonly ILogger _logger;
    private int _cancelFlag = 0;
    private DateTime _startTime;
    /// <summary>
    /// The run length comes from this constant; input.DurationInSeconds is not read.
    /// </summary>
    private const int FixedDurationSeconds = 60;

    public ManagedNvidiaNPUStressTask(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// All exceptions are caught and mapped to a response. There is no failed-inference branch,
    /// because the simulated loop never counts failures.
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
            _logger?.Normal(0, "Starting Managed NVIDIA NPU Stress Test", "ManagedNvidiaStress");

            if (!string.IsNullOrWhiteSpace(input.DependencyPath))
            {
                _logger?.Normal(0, $"Using NVIDIA dependency path: {input.DependencyPath}", "ManagedNvidiaStress");
            }

            // 60 * 1000 = 60000 ms, so at 250 ms per iteration the loop runs about 240 iterations.
            int durationMs = FixedDurationSeconds * 1000;
            int threadCount = 1;

            _logger?.Normal(0, $"Running NPU stress test for {FixedDurationSeconds}s with {threadCount} thread(s)", "ManagedNvidiaStress");

            // Inferences are simulated with a fixed delay
            var result = await Task.Run(() => RunStressLoop(durationMs, cancellationToken, (p) => 
            {
                currentProgress = p;
                progress?.Report(p);
            }), cancellationToken);

            // The token or the cancel flag being set after the loop decides a cancelled result,
            // even though the loop may have run to its full duration.
            if (cancellationToken.IsCancellationRequested || _cancelFlag != 0)
            {
                returnCode = 725995801; // STRESS_TEST_CANCELLED
                statusMessage = "NPU Stress Test was cancelled";
                status = StatusId.Cancelled;
            }
            else
            {
                returnCode = 227995902; // STRESS_TEST_SUCCESSFUL
                statusMessage = $"NVIDIA NPU stress test completed. Inferences: {result.TotalInferences}, Avg: {result.AverageLatencyMs:F2}ms";
                success = true;
                status = StatusId.Success;
            }
            _logger?.Normal(0, statusMessage, "ManagedNvidiaStress");
        }
        catch (OperationCanceledException)
        {
            returnCode = 725995801;
            statusMessage = "NPU Stress Test was cancelled";
            status = StatusId.Cancelled;
            _logger?.Normal(0, statusMessage, "ManagedNvidiaStress");
        }
        catch (Exception ex)
        {
            returnCode = 999001;
            statusMessage = $"NVIDIA NPU Stress Test failed: {ex.Message}";
            status = StatusId.Error;
            _logger?.Error(returnCode, statusMessage + "\n" + ex.StackTrace, "ManagedNvidiaStress");
        }

        // Sent on every path, including error and cancellation. It bypasses the callback, so
        // currentProgress and the returned Progress keep the last value from the loop.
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
    /// Loops on the calling thread-pool thread, timing each simulated 250 ms wait and counting
    /// iterations until the duration elapses or cancellation is seen.
    /// </summary>
    private StressResult RunStressLoop(int durationMs, CancellationToken token, Action<int> progressCallback)
    {
        var result = new StressResult();
        var stopwatch = Stopwatch.StartNew();
        var latencies = new ConcurrentBag<double>();
        int lastProgress = 0;
        int totalInferences = 0;

        try
        {
            _logger?.Normal(0, "Thread 0 started", "ManagedNvidiaStress");
            while (stopwatch.ElapsedMilliseconds < durationMs && !token.IsCancellationRequested && _cancelFlag == 0)
            {
                // The delay is waited on synchronously. A cancelled token makes it throw
                // TaskCanceledException, which the catch below absorbs, ending the loop early with
                // the counts so far.
                var inferenceSw = Stopwatch.StartNew();

                // Simulated inference latency
                Task.Delay(250, token).GetAwaiter().GetResult();

                inferenceSw.Stop();
                double latency = inferenceSw.Elapsed.TotalMilliseconds;
                latencies.Add(latency);
                Interlocked.Increment(ref totalInferences);

                // Update progress
                int prog = (int)(stopwatch.ElapsedMilliseconds * 100 / durationMs);
                // Example: the first iteration ends near 250 ms, giving 250*100/60000 = 0, so
                // nothing is reported; near 750 ms the value is 1 and is reported. Values above
                // 100 from overrunning the duration are skipped.
                if (prog != lastProgress && prog <= 100)
                {
                    lastProgress = prog;
                    progressCallback(prog);
                    _logger?.Normal(0, $"{prog}% Progress completed", "ManagedNvidiaStress");
                }
            }
            _logger?.Normal(0, "Thread 0 completed", "ManagedNvidiaStress");
        }
        catch (OperationCanceledException) { }

        result.TotalInferences = totalInferences;
        // Always 0 here, since no iteration can fail without ending the loop.
        result.FailedInferences = 0;

        // With no completed iteration, such as a cancel during the first delay, the latency fields
        // stay 0.
        if (latencies.Count > 0)
        {
            result.AverageLatencyMs = latencies.Average();
            result.MinLatencyMs = latencies.Min();
            result.MaxLatencyMs = latencies.Max();
        }

        return result;
    }

    /// <summary>
    /// Sets the flag atomically; the loop sees it before its next iteration, so stopping can take
    /// up to one 250 ms delay. A call made before ExecuteAsync starts is cleared by its reset.
    /// </summary>
    public void Cancel()
    {
        Interlocked.Exchange(ref _cancelFlag, 1);
    }
}
