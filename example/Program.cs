using System.Reflection;
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.VideoBL;
using HP.Vision.Utils.Logging;

namespace CDXHost;

/// <summary>
/// Plays the host program's part: one verb a job, each printing progress and its result.
/// Ctrl+C cancels a running task.
/// </summary>
public static partial class Program
{
    public static readonly ConsoleLogger Logger = new();

    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        string[] rest = args.Skip(1).ToArray();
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
            _ => null
        };
        if (run == null)
        {
            Console.Error.WriteLine("usage: CDXHost VERB ARGS (verbs: map-code, ids, telemetry, samples, devices, watch, power, cpu-stress, cpu-extended, cpu-speed, gpu-stress, video-memory)");
            return 2;
        }
        await run;
        return 0;
    }

    /// <summary>
    /// Runs a plug-in's task with printed progress, then prints its response.
    /// </summary>
    private static async Task Run<TInput, TOutput>(ICDXTask<TInput, TOutput, ITaskMetaData> task, TInput input, CancellationToken token)
        where TInput : class
        where TOutput : ITaskResponse
    {
        Console.WriteLine($"{task.MetaData.TaskName}: {task.MetaData.TaskDescription}");
        Print(await task.ExecuteAsync(token, new ConsoleProgress(), input));
    }

    /// <summary>
    /// Prints each progress report as it comes, on the reporting thread.
    /// </summary>
    public sealed class ConsoleProgress : IProgress<int>
    {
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
        foreach (PropertyInfo property in value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
        {
            object? item = property.GetValue(value);
            if (item == null || item is string || item.GetType().IsPrimitive || item is DateTime || item is Guid || item is Version || item.GetType().IsEnum)
            {
                Console.WriteLine($"{indent}{property.Name}: {item}");
            }
            else if (item is System.Collections.IEnumerable list)
            {
                Console.WriteLine($"{indent}{property.Name}: [{string.Join(", ", list.Cast<object>())}]");
            }
            else
            {
                Console.WriteLine($"{indent}{property.Name}:");
                Print(item, indent + "  ");
            }
        }
    }
}
