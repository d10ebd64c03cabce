/*
 * Runs one console job chosen by the first argument, hands the remaining arguments to that job,
 * and waits for it before exiting. Each test verb builds a plug-in task from its factory, plus an
 * input parsed from those arguments. Run then prints the task's name and progress, and Print
 * prints every public property of its response. Nic, Wireless and Drive build the device
 * descriptions some factories need; Drive queries WMI and the device enumerator. Ctrl+C only
 * cancels the shared token, so the process keeps running while the job sees the cancellation.
 */
using System.Reflection;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.VideoBL;
using Hp.Bridge.Client.BusinessLogic.NetworkBL;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using HP.Vision.Utils.Logging;

namespace CDXHost;

/// <summary>
/// Plays the host program's part: one verb a job, each printing progress and its result.
/// Ctrl+C cancels a running task.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// The one logger handed to every factory and to the device enumerator.
    /// </summary>
    public static readonly ConsoleLogger Logger = new();

    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stops Ctrl+C from terminating the process, so cancelling the token is its only
            // effect.
            e.Cancel = true;
            cts.Cancel();
        };
        string[] rest = args.Skip(1).ToArray();
        // Arguments are parsed while an arm builds its input, so a missing argument or a
        // non-numeric count throws out of Main before Run is called. Argument layouts after the
        // verb: cpu-stress CORES SECONDS, gpu-stress SECONDS [NAME], nic-ping INDEX TYPE ADDRESS
        // [TIMEOUT, default 1000 ms], nic-rom INDEX TYPE MAC EXPRESSION, wireless-stress AP
        // PASSWORD TARGET MILLISECONDS, dst HANDLE [Short|Extended, case-insensitive, default
        // Short]. The power verb receives the token source itself rather than its token.
        Task? run = args.FirstOrDefault() switch
        {
            "map-code" => MapCode(rest),
            "ids" => Ids(rest),
            "telemetry" => Telemetry(),
            "samples" => Samples(),
            "devices" => Devices(),
            "watch" => Watch(rest, cts.Token),
            "power" => Power(rest, cts),
            "cpu-stress" => Run(new SydeZo.CPUStressTaskFactory().GetTask(Logger), new CPUStressTestInput { coreCount = int.Parse(rest[0]), stressSeconds = int.Parse(rest[1]) }, cts.Token),
            "cpu-extended" => Run(new SydeZo.CPUExtendedStressTaskFactory().GetTask(Logger), new CPUStressTestInput { coreCount = int.Parse(rest[0]), stressSeconds = int.Parse(rest[1]) }, cts.Token),
            "cpu-speed" => Run(new SydeZo.CPUSpeedTaskFactory().GetTask(Logger), new CPUSpeedTestInput { coreCount = int.Parse(rest[0]) }, cts.Token),
            "gpu-stress" => Run(new BrataLio.GPUStressTaskFactory().GetTask(Logger), new GPUStressTestInput { stressSeconds = int.Parse(rest[0]), graphicsName = rest.ElementAtOrDefault(1) }, cts.Token),
            "video-memory" => Run(new BrataLio.VideoMemoryTaskFactory().GetTask(Logger), new object(), cts.Token),
            "nic-irq" => Run(new CyteNex.NICIRQTaskFactory().GetTask(Logger, Nic(rest)), new object(), cts.Token),
            "nic-ping" => Run(new CyteNex.NICPingTaskFactory().GetTask(Logger, Nic(rest)), new PingTestInput { IPAddress = rest[2], Timeout = rest.Length > 3 ? int.Parse(rest[3]) : 1000 }, cts.Token),
            "nic-rom" => Run(new CyteNex.NICROMTaskFactory().GetTask(Logger, Nic(rest, rest[2])), new ROMTestInput { MACAddressExpression = rest[3] }, cts.Token),
            "wireless-stress" => Run(new CyteNex.WirelessStressTaskFactory().GetTask(Logger, Wireless()), Wireless(rest, int.Parse(rest[3])), cts.Token),
            "wireless-module" => Run(new CyteNex.WirelessModuleTaskFactory().GetTask(Logger, Wireless()), Wireless(rest, 0), cts.Token),
            "dst" => Run(new IxleNix.DSTTaskFactory().GetTask(Logger, Drive(rest[0])), new DSTTestInput { TestType = Enum.Parse<DSTType>(rest.ElementAtOrDefault(1) ?? "Short", true) }, cts.Token),
            "npu-native" => Run(new TeldeNoNPU.NPUTaskFactory().GetTask(Logger), Npu(rest), cts.Token),
            "npu-amd" => Run(new TeldeNoNPU.Managed.ManagedAMDNPUTaskFactory().GetTask(Logger), Npu(rest), cts.Token),
            "npu-nvidia" => Run(new TeldeNoNPU.Managed.ManagedNvidiaNPUTaskFactory().GetTask(Logger), new NPUStressTestInput(), cts.Token),
            "npu-qnn" => Run(new TeldeNoNPU.Managed.ManagedQNNNPUTaskFactory().GetTask(Logger), Npu(rest), cts.Token),
            _ => null
        };
        // Reached with no verb or an unknown verb; exit code 2 separates this case from a finished
        // job.
        if (run == null)
        {
            Console.Error.WriteLine("usage: CDXHost VERB ARGS (verbs: map-code, ids, telemetry, samples, devices, watch, power, cpu-stress, cpu-extended, cpu-speed, gpu-stress, video-memory, nic-irq, nic-ping, nic-rom, wireless-stress, wireless-module, dst, npu-native, npu-amd, npu-nvidia, npu-qnn)");
            return 2;
        }
        await run;
        // Returns 0 whenever the job completes without throwing, whatever status the task itself
        // reported.
        return 0;
    }

    /// <summary>
    /// Runs a plug-in's task with printed progress, then prints its response.
    /// </summary>
    private static async Task Run<TInput, TOutput>(ICDXTask<TInput, TOutput, ITaskMetaData> task, TInput input, CancellationToken token)
        where TInput : class
        where TOutput : ITaskResponse
    {
        // TOutput is inferred from the task, so each verb's response reaches Print as is, and
        // Print finds its actual properties by reflection.
        Console.WriteLine($"{task.MetaData.TaskName}: {task.MetaData.TaskDescription}");
        Print(await task.ExecuteAsync(token, new ConsoleProgress(), input));
    }

    /// <summary>
    /// The NIC of the verb's INDEX and TYPE arguments.
    /// </summary>
    public static NICDeviceInfo Nic(string[] args, string mac = "")
    {
        // args[0] must parse as an int and supplies the index, the device name and the DUID, so
        // the DUID is built from the index rather than read from the system. args[1] is copied
        // into Type without a check.
        return new NICDeviceInfo { DeviceIndexNumber = int.Parse(args[0]), Type = args[1], DeviceName = $"NIC {args[0]}", DUID = $"STANDIN\\NIC\\{args[0]}", MACAddress = mac };
    }

    /// <summary>
    /// Index 0 with type NICWireless, because the wireless verbs take no device arguments.
    /// </summary>
    public static NICDeviceInfo Wireless() => Nic(new[] { "0", "NICWireless" });

    private static NICWirelessTestInput Wireless(string[] args, int milliseconds)
    {
        // The arguments are the access point name, its password and the target address. The ping
        // timeout is fixed at 1000, and wireless-module passes a duration of 0.
        return new NICWirelessTestInput { AccessPointName = args[0], AccessPointPassword = args[1], TargetIPAddress = args[2], PingTimeout = 1000, StressTestDuration = milliseconds };
    }

    /// <summary>
    /// The drive of that handle, typed as the device enumeration types its Win32_DiskDrive entry.
    /// </summary>
    public static StorageDeviceInfo Drive(string handle)
    {
        // Backslashes are doubled and quotes escaped to fit the WQL string literal, so
        // \\.\PHYSICALDRIVE0 is searched as \\\\.\\PHYSICALDRIVE0.
        using var searcher = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_DiskDrive WHERE DeviceID = '{handle.Replace("\\", "\\\\").Replace("'", "\\'")}'");
        // The first match's PNP device ID, or null when no drive has that DeviceID.
        string? duid = searcher.Get().Cast<System.Management.ManagementObject>().Select(d => d["PNPDeviceID"]?.ToString()).FirstOrDefault();
        // With a null DUID the predicate rejects every device, so the drive falls back to the
        // MassStorageAny type name. The full device enumeration still runs in that case.
        var device = new CDXCore.HardwareDetection.DeviceEnumerator(Logger).GetAllDevices().FirstOrDefault(d => duid != null && d.DUID == duid);
        return new StorageDeviceInfo { DriveHandleStr = handle, DriveType = device?.Type ?? CDXCore.DeviceType.MassStorageAny.ToString(), DUID = duid };
    }

    private static NPUStressTestInput Npu(string[] args)
    {
        // args[0], the duration in seconds, is required; a missing dependency path becomes an
        // empty string.
        return new NPUStressTestInput { DurationInSeconds = int.Parse(args[0]), DependencyPath = args.ElementAtOrDefault(1) ?? string.Empty };
    }

    /// <summary>
    /// Prints each progress report as it comes, on the reporting thread.
    /// </summary>
    public sealed class ConsoleProgress : IProgress<int>
    {
        /// <summary>
        /// Writes inside Report itself and captures no synchronization context, as
        /// Progress&lt;T&gt; would.
        /// </summary>
        public void Report(int value) => Console.WriteLine($"progress {value}%");
    }

    /// <summary>
    /// Prints the public properties of an object, one line each, nested objects indented.
    /// </summary>
    public static void Print(object? value, string indent = "")
    {
        if (value == null)
        {
            return;
        }
        // Skips indexers, because GetValue without index arguments throws for them.
        foreach (PropertyInfo property in value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
        {
            object? item = property.GetValue(value);
            // A null value prints as an empty value. Strings are tested before IEnumerable so they
            // are not split into characters.
            if (item == null || item is string || item.GetType().IsPrimitive || item is DateTime || item is Guid || item is Version || item.GetType().IsEnum)
            {
                Console.WriteLine($"{indent}{property.Name}: {item}");
            }
            else if (item is System.Collections.IEnumerable list)
            {
                // Elements print through their own ToString, so objects inside a list are not
                // expanded.
                Console.WriteLine($"{indent}{property.Name}: [{string.Join(", ", list.Cast<object>())}]");
            }
            else
            {
                Console.WriteLine($"{indent}{property.Name}:");
                // Any other object recurses with two more spaces of indent. For example, a
                // response's Result prints as "Result:" followed by lines such as "  Success:
                // True".
                Print(item, indent + "  ");
            }
        }
    }
}
