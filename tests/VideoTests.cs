/*
 * Runs the GPU stress and video memory tasks through their factories and checks status, result
 * code, state and result data. The cancelled cases use a token that is already cancelled.
 */
using BrataLio;
using CDXCore;
using Hp.Bridge.Client.BusinessLogic.VideoBL;
using Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics;

namespace CDX.Tests;

public class VideoTests
{
    private static readonly RecordingLogger Logger = new();

    /// <summary>
    /// Runs a one-second stress on a named adapter. displayWindow selects between two pass codes:
    /// 255995815 without a window and 255995816 with one.
    /// </summary>
    private static Task<GPUStressTaskResponse> StressAsync(CancellationToken token, bool displayWindow) =>
        new GPUStressTaskFactory().GetTask(Logger).ExecuteAsync(token, new Progress<int>(),
            new GPUStressTestInput { stressSeconds = 1, graphicsName = "Intel(R) Iris(R) Xe", displayWindow = displayWindow });

    [Fact]
    public async Task GpuStressRunsOnTheNamedAdapter()
    {
        GPUStressTaskResponse response = await StressAsync(CancellationToken.None, false);

        Assert.Equal((StatusId.Success, 255995815, "Completed"), (response.StatusId, response.ResultCode, response.Result.State));
        // GpuData is JSON text that echoes the adapter name from the input.
        Assert.Contains("\"graphicsName\":\"Intel(R) Iris(R) Xe\"", response.Result.GpuData);
    }

    [Fact]
    public async Task GpuStressInAWindowHasItsOwnPassCode()
    {
        GPUStressTaskResponse response = await StressAsync(CancellationToken.None, true);

        Assert.Equal((StatusId.Success, 255995816), (response.StatusId, response.ResultCode));
    }

    [Fact]
    public async Task GpuStressCancelled()
    {
        // A token cancelled before the call ends the run with Success false.
        GPUStressTaskResponse response = await StressAsync(new CancellationToken(true), false);

        Assert.Equal((StatusId.Cancelled, 755995800, false), (response.StatusId, response.ResultCode, response.Result.Success));
    }

    [Fact]
    public async Task VideoMemoryDataReachesTheResult()
    {
        DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse response = await new VideoMemoryTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), new object());

        Assert.Equal((StatusId.Success, true, "COMPLETE"), (response.StatusId, response.Result.Success, response.Result.State));
        // The error count must be 0, and the return log message must not be empty.
        Assert.Equal(("Stand-in video adapter (system memory)", "STANDIN\\VIDEO\\0", 0L),
            (response.Result.VideoData!.AdapterName, response.Result.VideoData.DUID, response.Result.VideoData.Errors));
        Assert.NotEmpty(response.Result.ReturnLogMessage);
    }

    [Fact]
    public async Task VideoMemoryCancelled()
    {
        DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse response = await new VideoMemoryTaskFactory().GetTask(Logger)
            .ExecuteAsync(new CancellationToken(true), new Progress<int>(), new object());

        // When cancelled, no video data is attached to the result.
        Assert.Equal((StatusId.Cancelled, "CANCELLED"), (response.StatusId, response.Result.State));
        Assert.Null(response.Result.VideoData);
    }
}
