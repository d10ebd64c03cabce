/*
 * Runs the CPU stress, extended stress and speed tasks through their factories, with short run
 * times and one shared RecordingLogger, and checks the status, result code, state and progress
 * each response carries. The tests cover a normal success for each task, a run cancelled by its
 * token (which becomes a user abort), and a negative core count (which becomes a faulted test
 * error). Reports collects every progress value so a test can check the last one.
 */
using CDXCore;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using SydeZo;

namespace CDX.Tests;

/// <summary>
/// Keeps each progress report as it comes.
/// </summary>
public sealed class Reports : IProgress<int>
{
    public List<int> Values { get; } = new();

    public void Report(int value)
    {
        // Adds are serialized on the list itself, so reports that arrive at the same moment can't
        // corrupt it.
        lock (Values)
        {
            Values.Add(value);
        }
    }
}

public class CpuTests
{
    private static readonly RecordingLogger Logger = new();

    [Fact]
    public async Task StressRunsToSuccess()
    {
        var progress = new Reports();

        CPUStressTaskResponse response = await new CPUStressTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, progress, new CPUStressTestInput { coreCount = 2, stressSeconds = 1 });

        // With two cores for one second, the task ends as success with code 227995711 and state
        // "Completed".
        Assert.Equal((StatusId.success, 227995711, true, "Completed"), (response.StatusId, response.ResultCode, response.Result.Success, response.Result.State));
        // The description counts threads, one per core asked for: two cores give "2 threads
        // passed".
        Assert.StartsWith("2 threads passed", response.ResultDescription);
        // Only the last report is checked, and it must be 100.
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task ExtendedStressRunsToSuccess()
    {
        CPUExtendedStressTaskResponse response = await new CPUExtendedStressTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Reports(), new CPUStressTestInput { coreCount = 1, stressSeconds = 1 });

        Assert.Equal((StatusId.success, 226995701, 100), (response.StatusId, response.ResultCode, response.Result.Progress));
    }

    [Fact]
    public async Task SpeedGivesEachThreadsRate()
    {
        CPUSpeedTaskResponse response = await new CPUSpeedTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Reports(), new CPUSpeedTestInput { coreCount = 2 });

        Assert.Equal((StatusId.success, 225995780), (response.StatusId, response.ResultCode));
        // The message lists one rate per thread in order, each ending with ";", and the last one
        // ends the message.
        Assert.Matches(@"thread 0: [\d.]+; thread 1: [\d.]+;$", response.Result.Message);
    }

    [Fact]
    public async Task ACancelledRunIsAUserAbort()
    {
        // The token cancels after 300 ms, while the task below asks for 30 seconds of stress.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        CPUStressTaskResponse response = await new CPUStressTaskFactory().GetTask(Logger)
            .ExecuteAsync(cts.Token, new Reports(), new CPUStressTestInput { coreCount = 1, stressSeconds = 30 });

        Assert.Equal((StatusId.userAbortedTest, 725995801, "Cancelled"), (response.StatusId, response.ResultCode, response.Result.State));
        // An end under 10 seconds shows the cancellation stopped the run early instead of letting
        // it finish.
        Assert.True(response.EndTime - response.StartTime < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AFaultedAnswerIsATestError()
    {
        CPUExtendedStressTaskResponse response = await new CPUExtendedStressTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Reports(), new CPUStressTestInput { coreCount = -1, stressSeconds = 1 });

        Assert.Equal((StatusId.testError, 726995701, false, "Faulted"), (response.StatusId, response.ResultCode, response.Result.Success, response.Result.State));
    }
}
