/*
 * Drives the network adapter tasks through their factories and checks the status, result code,
 * task name and chosen result fields of each response. Each test gets a task for a wired or
 * wireless device and awaits ExecuteAsync with a token, a progress sink and an input object. All
 * tests share one static logger.
 */
using CDXCore;
using CDXCore.Interfaces;
using CDXHost;
using CyteNex;
using Hp.Bridge.Client.BusinessLogic.NetworkBL;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;

namespace CDX.Tests;

public class NicTests
{
    /// <summary>
    /// Static, so the log check in the stress test can also see lines written by other tests of
    /// this class.
    /// </summary>
    private static readonly RecordingLogger Logger = new();

    private static NICDeviceInfo Wired(string mac = "") => Program.Nic(new[] { "0", "NICWired" }, mac);

    /// <summary>
    /// Pings go to loopback, and the duration is in milliseconds. The duration is the only value
    /// the tests vary.
    /// </summary>
    private static NICWirelessTestInput WirelessInput(int milliseconds) => new()
    {
        AccessPointName = "LabAP", AccessPointPassword = "secret", TargetIPAddress = "127.0.0.1", PingTimeout = 1000, StressTestDuration = milliseconds
    };

    [Fact]
    public async Task IrqAnswersTheDevicesInterruptOnWiredMetadata()
    {
        IRQTaskResponse response = await new NICIRQTaskFactory().GetTask(Logger, Wired()).ExecuteAsync(CancellationToken.None, new Progress<int>(), new object());

        Assert.Equal((StatusId.Completed, 277995713, "WiredIRQTask"), (response.StatusId, response.ResultCode, response.TaskMetaData.TaskName));
        Assert.True(response.Result.NICTestData.IRQNumber > 0);
    }

    [Fact]
    public async Task PingOfAWirelessNicTakesWirelessMetadata()
    {
        ITaskResponse response = await new NICPingTaskFactory().GetTask(Logger, Program.Wireless())
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), new PingTestInput { IPAddress = "::1", Timeout = 100 });

        Assert.Equal((StatusId.Completed, 277995715, "WirelessPingTask"), (response.StatusId, response.ResultCode, response.TaskMetaData.TaskName));
    }

    /// <summary>
    /// An octet above 255 makes the first address invalid, while a zero timeout against loopback
    /// fails at run time. Each case gets its own result code under the same ExecutionError status.
    /// </summary>
    [Theory]
    [InlineData("300.1.1.1", 100, 777995715)]
    [InlineData("127.0.0.1", 0, 777995716)]
    public async Task AFailingPingIsAnExecutionError(string ip, int timeout, int code)
    {
        var response = (PingTaskResponse)await new NICPingTaskFactory().GetTask(Logger, Wired())
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), new PingTestInput { IPAddress = ip, Timeout = timeout });

        Assert.Equal((StatusId.ExecutionError, code, false, "WiredPingTask"), (response.StatusId, response.ResultCode, response.Result.Success, response.TaskMetaData.TaskName));
    }

    /// <summary>
    /// The expression's prefix is lowercase but the first MAC is uppercase, so that row completes
    /// only if the match ignores letter case. The second MAC has another prefix and yields Failed
    /// with ERROR.
    /// </summary>
    [Theory]
    [InlineData("3C:52:82:AA:BB:CC", StatusId.Completed, 277995714, "COMPLETE")]
    [InlineData("00:11:22:33:44:55", StatusId.Failed, 777995714, "ERROR")]
    public async Task RomChecksTheMacAgainstTheExpression(string mac, StatusId status, int code, string state)
    {
        ROMTaskResponse response = await new NICROMTaskFactory().GetTask(Logger, Wired(mac))
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), new ROMTestInput { MACAddressExpression = "^3c:52:82(:[0-9A-F]{2}){3}$" });

        Assert.Equal((status, code, state, "WiredROMTask"), (response.StatusId, response.ResultCode, response.Result.State, response.TaskMetaData.TaskName));
    }

    [Fact]
    public async Task WirelessStressPingsTheLoopbackTarget()
    {
        var response = (WirelessStressTaskResponse)await new WirelessStressTaskFactory().GetTask(Logger, Program.Wireless())
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), WirelessInput(2000));

        // Two seconds against loopback must yield exactly two successful pings and no failures.
        Assert.Equal((StatusId.Completed, 277995726), (response.StatusId, response.ResultCode));
        Assert.Equal((2, 0, "Connected to LabAP"), (response.Result.NICTestData.SuccessfulPings, response.Result.NICTestData.FailedPings, response.Result.NICTestData.ConnectionStatus));
        // The access point password from the input must appear in no recorded line.
        Assert.DoesNotContain(Logger.Lines.ToArray(), l => l.Contains("secret"));
    }

    /// <summary>
    /// A one-minute duration must still finish within five seconds, so the module task does not run
    /// for that duration.
    /// </summary>
    [Fact]
    public async Task WirelessModuleRunsBriefly()
    {
        var response = (WirelessModuleTaskResponse)await new WirelessModuleTaskFactory().GetTask(Logger, Program.Wireless())
            .ExecuteAsync(CancellationToken.None, new Progress<int>(), WirelessInput(60000));

        Assert.Equal((StatusId.Completed, 277995720, "WirelessModuleTask"), (response.StatusId, response.ResultCode, response.TaskMetaData.TaskName));
        Assert.True(response.EndTime - response.StartTime < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ACancelledWirelessStress()
    {
        // Cancels 300 ms into a one-minute run. The task must report Cancelled with state
        // CANCELLED and return well before the minute ends.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var response = (WirelessStressTaskResponse)await new WirelessStressTaskFactory().GetTask(Logger, Program.Wireless())
            .ExecuteAsync(cts.Token, new Progress<int>(), WirelessInput(60000));

        Assert.Equal((StatusId.Cancelled, 777995800, "CANCELLED"), (response.StatusId, response.ResultCode, response.Result.State));
        Assert.True(response.EndTime - response.StartTime < TimeSpan.FromSeconds(10));
    }
}
