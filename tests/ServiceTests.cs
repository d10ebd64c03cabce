/*
 * Covers device enumeration and classification from a WMI JSON file, the device watcher, the event
 * log writer, failure ID decoding and power state signals. EnvironmentCollection writes the JSON
 * to a fresh temp file and points CDX_WMI_FILE at it. Because environment variables are
 * process-wide, the collection turns off parallel runs for the classes that join it.
 */
using System.Runtime.InteropServices;
using CDXCore;
using CDXCore.BaseClasses;
using CDXCore.HardwareDetection;
using CDXCore.Interfaces;
using CDXCore.Util.WindiagEncoder;
using CDXHost;
using Microsoft.Extensions.Logging;
using CDXCore.PowerTransitionDetection;

namespace CDX.Tests;

/// <summary>
/// Tests that set the stand-ins' environment: they run one at a time.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection
{
    /// <summary>
    /// Writes a WMI file of the given JSON and points CDX_WMI_FILE at it.
    /// </summary>
    public static string UseWmi(string json)
    {
        // A GUID name gives each call its own file, which a test can later rewrite through the
        // returned path.
        string path = Path.Combine(Path.GetTempPath(), $"cdx-wmi-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        Environment.SetEnvironmentVariable("CDX_WMI_FILE", path);
        return path;
    }
}

[Collection("Environment")]
public class ServiceTests
{
    private static List<DeviceInfo> Enumerate(string json)
    {
        EnvironmentCollection.UseWmi(json);
        return new DeviceEnumerator(new RecordingLogger()).GetAllDevices();
    }

    private static string TypeOf(string pnpEntity, string diskDrives = "")
    {
        // Doubled braces are literal braces, so with no drives the JSON reads {"Win32_PnPEntity":
        // [entity], "Win32_DiskDrive": []}. Single() fails the test unless exactly one device
        // comes back.
        return Enumerate($"{{\"Win32_PnPEntity\": [{pnpEntity}], \"Win32_DiskDrive\": [{diskDrives}]}}").Single().Type;
    }

    [Fact]
    public void DevicesAreEnumeratedWithTheirNamesTypesAndDuids()
    {
        List<DeviceInfo> devices = Enumerate("""
            {"Win32_PnPEntity": [
              {"Name": "Intel(R) Core(TM) i7", "DeviceID": "ACPI\\GENUINEINTEL\\_0", "PNPClass": "Processor", "HardwareID": ["ACPI\\Intel64"]},
              {"Name": "Integrated Camera", "DeviceID": "USB\\VID_04F2\\1", "PNPClass": "Camera"}]}
            """);

        Assert.Equal(new[] { "Intel(R) Core(TM) i7|Processor|ACPI\\GENUINEINTEL\\_0", "Integrated Camera|Camera|USB\\VID_04F2\\1" },
            devices.Select(d => $"{d.Name}|{d.Type}|{d.DUID}"));
        Assert.Equal(new[] { "ACPI\\Intel64" }, devices[0].HardwareIDs);
    }

    /// <summary>
    /// The same Net class yields wireless, virtual, wired or Bluetooth by name alone, while other
    /// classes are split further by Service or DeviceID.
    /// </summary>
    [Theory]
    [InlineData("Display", "", "", "", "DisplayAdapter")]
    [InlineData("Display", "", "", "Microsoft Basic Display Adapter", "DisplayAdapter")]
    [InlineData("HIDClass", "", "", "HID Phone", "HIDPhone")]
    [InlineData("SCSIAdapter", "iaStorA", "", "", "StorageControllerSataRaid")]
    [InlineData("SCSIAdapter", "LSI_SAS3", "", "", "StorageControllerSASRaid")]
    [InlineData("System", "nhi", "", "", "Thunderbolt")]
    [InlineData("System", "", "ACPI\\PNP0C02", "", "MotherboardDevice")]
    [InlineData("USB", "USBSTOR", "USB\\SCSI", "", "MassStorageSCSI")]
    [InlineData("ComputeAccelerator", "", "", "NPU", "NeuralProcessor")]
    [InlineData("Net", "", "", "Intel Wi-Fi 6E", "NICWireless")]
    [InlineData("Net", "", "", "Hyper-V Virtual Ethernet Adapter", "NICVirtual")]
    [InlineData("Net", "", "", "Realtek PCIe GbE Family Controller LAN", "NICWired")]
    [InlineData("Net", "", "", "Bluetooth Device (PAN)", "NICBluetooth")]
    [InlineData("Net", "", "", "WAN Miniport (IP)", "NICVirtual")]
    public void PnpClassServiceAndNameRulesClassifyDevices(string pnpClass, string service, string deviceId, string name, string type)
    {
        // Backslashes are doubled for JSON, so ACPI\PNP0C02 is written as ACPI\\PNP0C02 and parsed
        // back with one. Name and the other fields are not escaped, so rows must not hold quotes
        // or backslashes there.
        string entity = $"{{\"Name\": \"{name}\", \"DeviceID\": \"{deviceId.Replace("\\", "\\\\")}\", \"PNPClass\": \"{pnpClass}\", \"Service\": \"{service}\"}}";

        Assert.Equal(type, TypeOf(entity));
    }

    /// <summary>
    /// These IDs are already JSON-escaped, and the drive's PNPDeviceID repeats the entity's
    /// DeviceID. SCSI with VEN_NVME gives NVMe, another SCSI vendor or SATA gives Sata, and USB
    /// gives Any.
    /// </summary>
    [Theory]
    [InlineData("SCSI\\\\DISK&VEN_NVME\\\\1", "SCSI", "MassStorageNVMe")]
    [InlineData("SCSI\\\\DISK&VEN_WDC\\\\1", "SCSI", "MassStorageSata")]
    [InlineData("IDE\\\\DISK\\\\1", "SATA", "MassStorageSata")]
    [InlineData("USBSTOR\\\\DISK\\\\1", "USB", "MassStorageAny")]
    public void DriveTypesComeFromWin32DiskDrive(string pnpDeviceId, string interfaceType, string type)
    {
        string entity = $"{{\"Name\": \"Disk\", \"DeviceID\": \"{pnpDeviceId}\", \"PNPClass\": \"DiskDrive\", \"Service\": \"disk\"}}";
        string drive = $"{{\"PNPDeviceID\": \"{pnpDeviceId}\", \"InterfaceType\": \"{interfaceType}\"}}";

        Assert.Equal(type, TypeOf(entity, drive));
    }

    [Fact]
    public void AFailingQueryGivesTheErrorDevice()
    {
        // Unparsable JSON must not throw. The result is one device named as an error, with type
        // Any.
        DeviceInfo device = Enumerate("{ not json").Single();

        Assert.Equal("Error fetching devices", device.Name);
        Assert.Equal("Any", device.Type);
    }

    [Fact]
    public async Task TheWatcherSeesAnAddedInstance()
    {
        string path = EnvironmentCollection.UseWmi("""{"Win32_PnPEntity": [{"Name": "Keyboard"}]}""");
        using var watcher = new DeviceWatcher(new RecordingLogger());
        var changed = new TaskCompletionSource();
        // TrySetResult is used because the event may fire more than once, and a second SetResult
        // would throw.
        watcher.DeviceChanges += () => changed.TrySetResult();
        watcher.Start();

        await Task.Delay(300);
        File.WriteAllText(path, """{"Win32_PnPEntity": [{"Name": "Keyboard"}, {"Name": "Mouse"}]}""");

        // The ten-second delay makes the test fail instead of hanging, and Same checks that the
        // event task finished first.
        Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(10000)));
    }

    [Fact]
    public async Task EventWriterCreatesItsSourceAndWritesTheEntry()
    {
        string folder = Path.Combine(Path.GetTempPath(), $"cdx-eventlog-{Guid.NewGuid():N}");
        Environment.SetEnvironmentVariable("CDX_EVENTLOG_DIR", folder);

        OverallResult result = await new EventWriter().WriteEventAsync("Result=Pass\nReturnCode=226995701\n");

        Assert.Equal(OverallResult.Successful, result);
        Assert.Equal("HPDiagnostics=Application", File.ReadAllText(Path.Combine(folder, "sources.txt")).Trim());
        string log = File.ReadAllText(Path.Combine(folder, "Application.log"));
        // Source, level and event number are tab-separated, and the message follows unchanged.
        Assert.Contains("\tHPDiagnostics\tInformation\t135\nResult=Pass\nReturnCode=226995701\n", log);
    }

    [Fact]
    public async Task TheFailureIdCarriesTheSerialNumberAndBiosDateOfWmi()
    {
        // ReleaseDate uses the WMI datetime form, whose leading digits are year, month and day.
        // Decoding the failure ID must return those three parts and the serial.
        EnvironmentCollection.UseWmi("""{"Win32_BIOS": [{"SerialNumber": "5CG1234XYZ", "ReleaseDate": "20240229000000.000000+000"}]}""");

        (_, DiagnosticID id) = await Program.NewResponseWithIds(726995701, "1C2", false);
        WarrantyIDDecodedInformation fail = await new WinDiagsEncoder(new LoggerFactory()).DecodeFailIdAsync(id.FailID);

        Assert.Equal(("5CG1234XYZ", 2024, 2, 29), (fail.SerialNumberString, fail.WSDYear, fail.WSDMonth, fail.WSDDay));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// These are the Linux numbers for SIGUSR1 and SIGUSR2, sent to this process through libc.
    /// </summary>
    private const int SIGUSR1 = 10;
    private const int SIGUSR2 = 12;

    [Fact]
    public async Task PowerStateMonitorSeesAResumeCancelsItsSourceAndResets()
    {
        using var monitor = new PowerStateMonitor();
        using var cts = new CancellationTokenSource();
        monitor.LinkCancellationSource(cts);

        // The first signal marks a transition without cancelling, and only the second cancels the
        // linked source. Each delay gives the handler time to run.
        kill(Environment.ProcessId, SIGUSR1);
        await Task.Delay(200);
        Assert.True(monitor.WasTransitionDetected);
        Assert.False(cts.IsCancellationRequested);
        kill(Environment.ProcessId, SIGUSR2);
        await Task.Delay(200);

        Assert.True(cts.IsCancellationRequested);
        Assert.True(monitor.ResumedAtUtc > monitor.SuspendedAtUtc);
        Assert.NotEqual(DateTime.MinValue, monitor.SuspendedAtUtc);
        monitor.Reset();
        Assert.False(monitor.WasTransitionDetected);
        Assert.Equal(DateTime.MinValue, monitor.ResumedAtUtc);
    }
}
