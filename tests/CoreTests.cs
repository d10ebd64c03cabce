/*
 * Unit tests for the core library, checked only through what its public calls return or log. They
 * cover the return-code mapper's branches, the pass and fail ID encoder's round trips and its
 * refusal of altered or mismatched IDs, and the rules for when a diagnostic gets each ID. They
 * also cover the logging wrapper, the telemetry payload text, and the sample callers and sample
 * diagnostic. RecordingLogger keeps every log entry as a string so a test can search for one, and
 * Answers stands in for the user by answering each prompt and naming which tasks to run.
 */
using CDXCore;
using CDXCore.BaseClasses;
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;
using CDXCore.Samples.PartnerClient;
using CDXCore.Samples.Tasks;
using CDXCore.Util.WindiagEncoder;
using CDXHost;
using HP.Vision.Utils.Logging;
using Microsoft.Extensions.Logging;

namespace CDX.Tests;

/// <summary>
/// A vendor logger that keeps what it is given.
/// </summary>
public class RecordingLogger : IXVEVO.Vision.Utils.Logging.ILogger
{
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Each entry is kept as "severity id message", for example "Trace 12 text"; the source
    /// argument of Normal, Warn and Error is dropped, so tests match on severity, id and message
    /// only.
    /// </summary>
    public void Log(LogSeverity severity, int id, string message) => Lines.Add($"{severity} {id} {message}");

    public void Normal(int id, string message, string source = "") => Log(LogSeverity.Info, id, message);

    public void Warn(int id, string message, string source = "") => Log(LogSeverity.Warn, id, message);

    public void Error(int id, string message, string source = "") => Log(LogSeverity.Error, id, message);
}

public class CoreTests
{
    /// <summary>
    /// One mapper is shared by every mapper test; its answers come from the message table it is
    /// built over, for the CPU module.
    /// </summary>
    private static readonly CDXResourceMapper Mapper = new(new MessageTable(), DiagnosticModule.CPU);

    /// <summary>
    /// Each call builds a new encoder, so the round-trip tests encode with one instance and decode
    /// with another.
    /// </summary>
    private static WinDiagsEncoder Encoder() => new(new LoggerFactory());

    /// <summary>
    /// Each row gives an input code, the mapped code expected, and the WinDiags code expected; the
    /// last row is a code the mapper doesn't know, which gives "-1" and an empty WinDiags code.
    /// </summary>
    [Theory]
    [InlineData("226995701", "208000000", "000")]
    [InlineData("412000000", "208000000", "000")]
    [InlineData("000002", "708000005", "005")]
    [InlineData("000004", "708000004", "004")]
    [InlineData("000007", "708000007", "007")]
    [InlineData("000010", "808000010", "0A1")]
    [InlineData("777995826", "808995826", "1C2")]
    [InlineData("-5", "708000004", "004")]
    [InlineData("000013", "908000016", "016")]
    [InlineData("725995801", "708000004", "004")]
    [InlineData("000099", "-1", "")]
    public void MapperTakesEachBranch(string code, string expected, string winDiagsCode)
    {
        ReturnCode returnCode = Mapper.MapReturnCode(code);

        Assert.Equal(expected, returnCode.Code);
        Assert.Equal(winDiagsCode, returnCode.WinDiagsCode);
    }

    [Fact]
    public void MapperKeepsTheLastSixDigitsOfALongCode()
    {
        // A ten-digit code: its last six digits, 995800, come back after the 808 prefix, so the
        // leading digits beyond six are not kept.
        Assert.Equal("808995800", Mapper.MapReturnCode("1477995800").Code);
    }

    [Fact]
    public async Task PassIdRoundTrips()
    {
        // The arguments are year, month, day, test ID, test type, diags version and diags type;
        // the description holds a " | " to show it survives encoding.
        var pass = new PassIDDecodedInformation(2026, 12, 13, 12, 3, "1.2", "18") { Description = "CPU | stress" };

        string id = await Encoder().EncodePassIdAsync(pass);
        PassIDDecodedInformation back = await Encoder().DecodePassIdAsync(id);

        Assert.Equal((2026, 12, 13, 12, 3, "1.2.0.0", "18", "CPU | stress"),
            (back.Year, back.Month, back.Day, back.TestID, back.TestType, back.DiagsVersion, back.DiagsType, back.Description));
    }

    [Fact]
    public async Task FailIdRoundTripsAndARefusedIdThrows()
    {
        var fail = new WarrantyIDDecodedInformation("5CG1234XYZ", 0x1C2, 2024, 2, 29, 2026, 12, 13, 73);

        string id = await Encoder().EncodeFailIdAsync(fail);
        WarrantyIDDecodedInformation back = await Encoder().DecodeFailIdAsync(id);

        Assert.Equal(("5CG1234XYZ", 0x1C2, 2024, 2, 29, 2026, 12, 13, 73),
            (back.SerialNumberString, back.FailureCode, back.WSDYear, back.WSDMonth, back.WSDDay, back.TDYear, back.TDMonth, back.TDDay, back.Ver));
        // The decoder fills in a checksum that the input didn't set.
        Assert.NotEqual(0, back.Checksum);
        // Swaps the last two characters between "00" and "01", so the altered ID always differs
        // from the real one.
        string tampered = id[..^2] + (id[^2..] == "00" ? "01" : "00");
        await Assert.ThrowsAsync<FormatException>(() => Encoder().DecodeFailIdAsync(tampered));
        // A fail ID handed to the pass decoder is refused as well, so the two kinds of ID can't be
        // mistaken for each other.
        await Assert.ThrowsAsync<FormatException>(() => Encoder().DecodePassIdAsync(id));
    }

    /// <summary>
    /// Rows are result code, WinDiags code, and whether a pass ID and a fail ID are expected; an
    /// empty, four-character or non-hex WinDiags code gives no fail ID, and only the 726995701 row
    /// gives no pass ID.
    /// </summary>
    [Theory]
    [InlineData(226995701, "", true, false)]
    [InlineData(726995701, "1C2", false, true)]
    [InlineData(612345678, "FFF", true, true)]
    [InlineData(226995701, "1000", true, false)]
    [InlineData(226995701, "XYZ", true, false)]
    public async Task DiagnosticIdFollowsItsRules(int resultCode, string winDiagsCode, bool hasPassId, bool hasFailId)
    {
        (_, DiagnosticID id) = await Program.NewResponseWithIds(resultCode, winDiagsCode, false);

        Assert.Equal(hasPassId, !string.IsNullOrEmpty(id.PassID));
        Assert.Equal(hasFailId, !string.IsNullOrEmpty(id.FailID));
    }

    [Fact]
    public async Task IdsDecodeBackToTheTaskResponse()
    {
        (TaskResponse response, DiagnosticID id) = await Program.NewResponseWithIds(226995701, "0A1", false);

        PassIDDecodedInformation pass = await Encoder().DecodePassIdAsync(id.PassID);
        WarrantyIDDecodedInformation fail = await Encoder().DecodeFailIdAsync(id.FailID);

        // The pass ID carries test ID 12 and test type 3, and its day is taken from the response's
        // end time.
        Assert.Equal((12, 3, response.EndTime.Day), (pass.TestID, pass.TestType, pass.Day));
        // The fail ID carries the WinDiags code given, "0A1", as its failure code.
        Assert.Equal(0x0A1, fail.FailureCode);
    }

    [Fact]
    public async Task VisionLoggerWrapperCarriesTheLog()
    {
        var logger = new RecordingLogger();
        var wrapper = new VisionLoggerWrapper(logger);
        var response = new TaskResponse(new TaskMetaData(), "", "", "", "", DateTime.UtcNow, DateTime.UtcNow, Guid.Empty, new Version(1, 0), StatusId.Success, 226995701, 0, SolutionType.Undefined);
        // The diagnostic ID gets the same logger as the wrapper, so its log entries land in
        // logger.Lines.
        var id = new DiagnosticID(logger, response, new ReturnCode("226995701", "0A1"), Encoder(), new DiagnosticID.WinDiagsVersionInfo(), new AppMetaData());

        Assert.True(await id.PopulateIDs());

        // Filling in the IDs logs the failure ID at Trace severity under the collected-failure-ID
        // event code.
        Assert.Contains(logger.Lines, l => l.StartsWith($"Trace {(int)EventLogEntryCodes.CollectedFailureId} Failure ID: {id.FailID}"));
        // The wrapper reports Trace as disabled and Critical as enabled.
        Assert.False(wrapper.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Trace));
        Assert.True(wrapper.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Critical));
    }

    [Fact]
    public async Task TelemetryPayloadCarriesTheResponseAndIds()
    {
        (TaskResponse response, DiagnosticID id) = await Program.NewResponseWithIds(226995701, "", false);

        // The payload is key=value text.
        string payload = new EventEntry135(response, new AppMetaData(), new SystemInformation(), id).GetPayload();

        Assert.Contains("TaskName=Sample Task", payload);
        Assert.Contains("Result=Pass", payload);
        // Carriage returns are removed before the check, so "PassID=…" must end a line whichever
        // line ending the payload uses.
        Assert.Contains($"PassID={id.PassID}\n", payload.Replace("\r", ""));
        Assert.Contains("ReturnCode=226995701", payload);
        // A response copied through the TaskResponse constructor still gives the task name.
        Assert.Contains("TaskName=Sample Task", new EventEntry135(new TaskResponse(response), new AppMetaData(), new SystemInformation(), id).GetPayload());
        // A NullTaskResponse gives ReturnCode=-1 in the payload.
        Assert.Contains("ReturnCode=-1", new EventEntry135(new NullTaskResponse(), new AppMetaData(), new SystemInformation(), id).GetPayload());
    }

    [Fact]
    public async Task SamplesRunToTheirResults()
    {
        Assert.False(await new SampleCaller().RunCDXDiagnosticA());

        CDXResult result = await new SureCheckSampleCaller().RunBatteryDiagnostic();

        // The battery sample doesn't pass, yet still returns its additional info and an empty
        // diagnostic ID.
        Assert.False(result.isPassed);
        Assert.Equal("Value1", result.additionalInfo["SampleProperty1"]);
        Assert.Equal("", result.DiagID);
    }

    /// <summary>
    /// Answers each prompt and names the tasks to run.
    /// </summary>
    private class Answers(params string[] tasks) : IUserInput, IGetAddtionalTasks
    {
        /// <summary>
        /// Every prompt is answered "yes", so no run stops to wait on a person.
        /// </summary>
        public Task<string> GetStartInputAsync(string prompt) => Task.FromResult("yes");

        public Task<string> GetContinueInputAsync(string prompt) => Task.FromResult("yes");

        public Task<string> GetFinalInputAsync(string prompt) => Task.FromResult("yes");

        /// <summary>
        /// Returns the task names given at construction; an Answers built with none returns an
        /// empty list.
        /// </summary>
        public Task<IList<string>> VerifyUserWantsToRunTasks(string prompt) => Task.FromResult<IList<string>>(tasks);
    }

    [Fact]
    public async Task SampleDiagnosticRunsTheTasksTheUserNames()
    {
        Answers named = new("Sample Task"), none = new();

        // The same Answers object serves both as the user input and as the source of extra tasks.
        SampleDiagnosis ran = await new SampleDiagnostic(named, "data", named).DiagnoseAsync(CancellationToken.None, new Progress<int>(), null!);
        SampleDiagnosis skipped = await new SampleDiagnostic(none, "data", none).DiagnoseAsync(CancellationToken.None, new Progress<int>(), null!);

        // Naming "Sample Task" gives two responses, both Success.
        Assert.Equal(new[] { StatusId.Success, StatusId.Success }, ran.TaskResponses.Select(r => r.StatusId));
        // Naming no task gives no responses at all.
        Assert.Empty(skipped.TaskResponses);
    }
}
