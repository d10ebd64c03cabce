/*
 * Runs the native NPU stress task and several managed ones through their factories and checks
 * status, result code and error text. Inputs carry a duration in seconds and a dependency folder
 * that defaults to the test output directory. The class joins the Environment collection because
 * one test rewrites the WMI file variable.
 */
using CDXCore;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using TeldeNoNPU;
using TeldeNoNPU.Managed;

namespace CDX.Tests;

[Collection("Environment")]
public class NpuTests
{
    private static readonly RecordingLogger Logger = new();

    /// <summary>
    /// The QNN backend and model stand-ins are built beside the tests.
    /// </summary>
    private static NPUStressTestInput Input(int seconds, string? folder = null) => new()
    {
        DurationInSeconds = seconds,
        DependencyPath = folder ?? AppContext.BaseDirectory
    };

    /// <summary>
    /// The token cancels after the given milliseconds, far earlier than the 30 or 60 second runs
    /// that use it.
    /// </summary>
    private static CancellationToken CancelAfter(int milliseconds) => new CancellationTokenSource(milliseconds).Token;

    /// <summary>
    /// Completion here reports StatusId.Default, while the next managed test expects Success with
    /// the same result code.
    /// </summary>
    [Fact]
    public async Task NativeRunsToCompletion()
    {
        NPUStressTaskResponse response = await new NPUTaskFactory().GetTask(Logger).ExecuteAsync(CancellationToken.None, new Progress<int>(), Input(1));

        Assert.Equal((StatusId.Default, 227995902, true, "Completed"), (response.StatusId, response.ResultCode, response.Result.Success, response.Result.State));
    }

    [Fact]
    public async Task NativeCancelled()
    {
        NPUStressTaskResponse response = await new NPUTaskFactory().GetTask(Logger).ExecuteAsync(CancelAfter(300), new Progress<int>(), Input(30));

        Assert.Equal((StatusId.Cancelled, 725995804), (response.StatusId, response.ResultCode));
    }

    [Fact]
    public async Task QnnRunsInferencesThroughTheQnnApi()
    {
        // Records the progress values the task reports. The last one must be 100.
        var progress = new Reports();

        NPUStressTaskResponse response = await new ManagedQNNNPUTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, progress, Input(1));

        Assert.Equal((StatusId.Success, 227995902), (response.StatusId, response.ResultCode));
        // Requiring a digit 1 to 9 first rejects a zero count, so at least one inference must have
        // run.
        Assert.Matches(@"Inferences: [1-9]\d*,", response.ResultDescription);
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task QnnCancelled()
    {
        NPUStressTaskResponse response = await new ManagedQNNNPUTaskFactory().GetTask(Logger).ExecuteAsync(CancelAfter(300), new Progress<int>(), Input(30));

        Assert.Equal((StatusId.Cancelled, 725995801), (response.StatusId, response.ResultCode));
    }

    [Fact]
    public async Task QnnWithoutItsLibrariesFails()
    {
        // The temp folder lacks the libraries, which yields Error with code 999001.
        NPUStressTaskResponse response = await new ManagedQNNNPUTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), Input(1, Path.GetTempPath()));

        Assert.Equal((StatusId.Error, 999001), (response.StatusId, response.ResultCode));
    }

    [Fact]
    public async Task NvidiaCancelledEarly()
    {
        NPUStressTaskResponse response = await new ManagedNvidiaNPUTaskFactory().GetTask(Logger).ExecuteAsync(CancelAfter(600), new Progress<int>(), Input(60));

        Assert.Equal((StatusId.Cancelled, 725995801), (response.StatusId, response.ResultCode));
        Assert.True(response.EndTime - response.StartTime < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AmdWithoutItsModelFolder()
    {
        NPUStressTaskResponse response = await new ManagedAMDNPUTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), Input(1, "/nonexistent/npu"));

        Assert.Equal((StatusId.Error, 999001), (response.StatusId, response.ResultCode));
        Assert.Contains("model directory not found", response.ResultDescription);
    }

    [Fact]
    public async Task AmdStopsAtTheVitisAIProviderStep()
    {
        EnvironmentCollection.UseWmi("""{"Win32_Processor": [{"Name": "AMD Ryzen AI 9 HX 370"}]}""");
        // The three named files are created empty in a fresh folder. That lets the folder check
        // that fails in the previous test pass, so the run stops later, when the execution
        // provider cannot be appended.
        string folder = Directory.CreateTempSubdirectory("cdx-amd").FullName;
        foreach (string file in new[] { "resnet.qdq.U8S8.onnx", "vaip_config.json", "AMD_AIE2P_Nx4_Overlay.xclbin" })
        {
            File.WriteAllText(Path.Combine(folder, file), "");
        }

        NPUStressTaskResponse response = await new ManagedAMDNPUTaskFactory().GetTask(Logger)
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), Input(1, folder));

        Assert.Equal((StatusId.Error, 999001), (response.StatusId, response.ResultCode));
        Assert.Contains("Failed to append VitisAI execution provider", response.ResultDescription);
    }
}
