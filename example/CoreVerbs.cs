/*
 * Runs features of the CDX core library one at a time and prints what each returns to the console.
 * NewResponseWithIds builds a short finished task response and its diagnostic IDs; Ids decodes
 * those IDs again, and Telemetry turns them into an event entry. Watch and Power wait for the
 * given number of seconds, or until their token is cancelled, and then report what their watcher
 * or monitor saw.
 */
using CDXCore;
using CDXCore.BaseClasses;
using CDXCore.HardwareDetection;
using CDXCore.Interfaces;
using CDXCore.PowerTransitionDetection;
using CDXCore.Samples.PartnerClient;
using CDXCore.Util.WindiagEncoder;
using Microsoft.Extensions.Logging;

namespace CDXHost;

public static partial class Program
{
    private static Task MapCode(string[] codes)
    {
        // One mapper for the CPU module serves every code given.
        var mapper = new CDXResourceMapper(new MessageTable(), DiagnosticModule.CPU);
        foreach (string code in codes)
        {
            // A code that fails to map is reported, and the loop goes on with the next code.
            try
            {
                ReturnCode returnCode = mapper.MapReturnCode(code);
                Console.WriteLine($"{code}: code {returnCode.Code}, severity {returnCode.Severity}, WinDiags {returnCode.WinDiagsCode}, {returnCode.Description}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{code}: not mapped: {e.Message}");
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A finished task's response with the given result code, and its IDs.
    /// </summary>
    public static async Task<(TaskResponse, DiagnosticID)> NewResponseWithIds(int resultCode, string winDiagsCode, bool visionLogger)
    {
        // Fixed metadata, so every response built here describes the same task.
        var metaData = new TaskMetaData("Sample Task", "A task run by the example host.", new Guid("{2C1D6B8E-5F0A-4B7C-9D3E-1A2B3C4D5E6F}"), new Version(1, 0, 0));
        // The response spans the five seconds before now. Its status is Success below 700000000,
        // so 226995701 succeeds and 736995800 gives Failure.
        var response = new TaskResponse(metaData, metaData.TaskName, "", metaData.TaskDescription, "", DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow,
            metaData.TaskGuid, metaData.TaskVersion, resultCode < 700000000 ? StatusId.Success : StatusId.Failure, resultCode, 0, SolutionType.Undefined);
        ILoggerFactory loggerFactory = new LoggerFactory();
        var encoder = new WinDiagsEncoder(loggerFactory);
        var code = new ReturnCode(resultCode.ToString(), winDiagsCode);
        // Test ID 12 and type 3 are fixed for all IDs built here.
        var version = new DiagnosticID.WinDiagsVersionInfo { TestId = 12, TestType = 3 };
        // The same IDs are built either through the static Logger or through the logger factory;
        // only the logging path differs.
        DiagnosticID id = visionLogger
            ? new DiagnosticID(Logger, response, code, encoder, version, new AppMetaData())
            : new DiagnosticID(loggerFactory, response, code, encoder, version, new AppMetaData());
        // PopulateIDs fills PassID and FailID, and the caller reads them from id.
        await id.PopulateIDs();
        return (response, id);
    }

    private static async Task Ids(string[] args)
    {
        // args[0] must be an integer; a missing or non-numeric argument throws before any output.
        int resultCode = int.Parse(args[0]);
        string winDiagsCode = args.Length > 1 ? args[1] : "";
        // A separate encoder can decode these IDs because every WinDiagsEncoder derives the same
        // key.
        var encoder = new WinDiagsEncoder(new LoggerFactory());
        foreach (bool visionLogger in new[] { false, true })
        {
            Console.WriteLine(visionLogger ? "Through the vendor logger:" : "Through the logger factory:");
            (_, DiagnosticID id) = await NewResponseWithIds(resultCode, winDiagsCode, visionLogger);
            Console.WriteLine($"PassID: {id.PassID}");
            Console.WriteLine($"FailID: {id.FailID}");
            // Only non-empty IDs are decoded, since decoding empty text fails its checks.
            if (!string.IsNullOrEmpty(id.PassID))
            {
                PassIDDecodedInformation pass = await encoder.DecodePassIdAsync(id.PassID);
                Console.WriteLine($"  pass: date {pass.Year}-{pass.Month}-{pass.Day}, test {pass.TestID} type {pass.TestType}, version {pass.DiagsVersion}, diags type {pass.DiagsType}");
            }
            if (!string.IsNullOrEmpty(id.FailID))
            {
                WarrantyIDDecodedInformation fail = await encoder.DecodeFailIdAsync(id.FailID);
                Console.WriteLine($"  failure: serial {fail.SerialNumberString}, code 0x{fail.FailureCode:X3}, warranty start {fail.WSDYear}-{fail.WSDMonth}-{fail.WSDDay}, test date {fail.TDYear}-{fail.TDMonth}-{fail.TDDay}, version {fail.Ver}, checksum {fail.Checksum}");
            }
        }
    }

    private static async Task Telemetry()
    {
        (TaskResponse response, DiagnosticID id) = await NewResponseWithIds(226995701, "", false);
        // 226995701 is below 700000000, so the entry describes a successful task.
        var entry = new EventEntry135(response, new AppMetaData(), new SystemInformation(), id);
        Console.Write(entry.GetPayload());
        OverallResult written = await new EventWriter().WriteEventAsync(entry.GetPayload());
        string? folder = Environment.GetEnvironmentVariable("CDX_EVENTLOG_DIR");
        // The printed path is computed here from CDX_EVENTLOG_DIR, falling back to a CDXEventLog
        // folder under the temp path.
        Console.WriteLine($"EventWriter: {written}, to {Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "CDXEventLog") : folder, "Application.log")}");
    }

    private static async Task Samples()
    {
        Console.WriteLine($"RunCDXDiagnosticA: {await new SampleCaller().RunCDXDiagnosticA()}");
        CDXResult result = await new SureCheckSampleCaller().RunBatteryDiagnostic();
        Console.WriteLine($"RunBatteryDiagnostic: passed {result.isPassed}, DiagID '{result.DiagID}', PassID '{result.PassID}', FailureID '{result.FailureID}', additional info {string.Join(", ", result.additionalInfo.Select(i => $"{i.Key}={i.Value}"))}");
    }

    private static Task Devices()
    {
        foreach (DeviceInfo device in new DeviceEnumerator(Logger).GetAllDevices())
        {
            Console.WriteLine($"{device.Name} | {device.Type} | {device.DUID}");
        }
        return Task.CompletedTask;
    }

    private static async Task Watch(string[] args, CancellationToken token)
    {
        using var watcher = new DeviceWatcher(Logger);
        watcher.DeviceChanges += () => Console.WriteLine($"{DateTime.Now:HH:mm:ss} devices changed");
        watcher.Start();
        // args[0] is seconds and may be fractional. ContinueWith swallows the cancellation of the
        // delay, so Stop still runs after an early cancel.
        await Task.Delay(TimeSpan.FromSeconds(double.Parse(args[0])), token).ContinueWith(_ => { });
        watcher.Stop();
        Console.WriteLine("watcher stopped");
    }

    private static async Task Power(string[] args, CancellationTokenSource cts)
    {
        using var monitor = new PowerStateMonitor();
        // cts is linked to the monitor before the wait starts, so the monitor can see and act on
        // the same source whose token the delay below uses.
        monitor.LinkCancellationSource(cts);
        Console.WriteLine($"watching for {args[0]} s; kill -USR1 {Environment.ProcessId} suspends, kill -USR2 {Environment.ProcessId} resumes");
        // As in Watch, ContinueWith keeps a cancelled delay from throwing, so the report below
        // always prints.
        await Task.Delay(TimeSpan.FromSeconds(double.Parse(args[0])), cts.Token).ContinueWith(_ => { });
        Console.WriteLine($"transition detected: {monitor.WasTransitionDetected}, suspended at {monitor.SuspendedAtUtc:O}, resumed at {monitor.ResumedAtUtc:O}, token cancelled: {cts.IsCancellationRequested}");
    }
}
