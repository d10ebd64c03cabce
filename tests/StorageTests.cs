/*
 * Checks the drive self-test task and the helpers that fill drive details from WMI, SMART
 * attributes or an NVMe health log. Each DST run points CDX_WMI_FILE at one-disk JSON and
 * CDX_STORAGE_FILE at SMART or NVMe JSON, then runs the task for the matching drive type. Later
 * tests call DriveInfoHelper directly or read the local block devices for the SSD check.
 */
using System.Runtime.InteropServices;
using CDXCore;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Diagnostics;
using HP.Vision.Models.CDX;
using IxleNix;

namespace CDX.Tests;

[Collection("Environment")]
public class StorageTests
{
    private static readonly RecordingLogger Logger = new();

    /// <summary>
    /// The raw string keeps backslashes, so the JSON DeviceID parses to the same \\.\PHYSICALDRIVE0
    /// as the handle in RunDst. The serial's surrounding spaces are trimmed in the result.
    /// </summary>
    private const string Wmi = """
        {"Win32_DiskDrive": [{"DeviceID": "\\\\.\\PHYSICALDRIVE0", "Model": "WDC PC SN730", "SerialNumber": " WD-123 ", "FirmwareRevision": "11170101", "Size": 512110190592, "BytesPerSector": 512}]}
        """;

    /// <summary>
    /// Attribute 194 carries the temperature in its first raw byte and 177 carries the wear as its
    /// value, which gives 41 and 7 in DstWithSmartData.
    /// </summary>
    private const string Smart = """
        {"smartAttributes": [
          {"attributeID": 194, "attributeValue": 100, "rawAttributeValue": [41, 0, 20, 0, 45, 0]},
          {"attributeID": 177, "attributeValue": 7, "rawAttributeValue": [3]}]}
        """;

    private const string Nvme = """
        {"di": {"nvmeIdentifyBuff": {"SN": [78, 86, 77, 69, 49, 32, 32]},
                "nvmeHealthLog": {"Temperature": [54, 1], "PercentageUsed": 4, "DataUnitWritten": [0, 1], "PowerOnHours": [16, 39, 0, 0, 0, 0, 0, 0, 9], "MediaErrors": [2]}}}
        """;

    /// <summary>
    /// On Unix, Environment.SetEnvironmentVariable only changes .NET's own copy of the environment,
    /// so setenv is needed to reach native code. Overwrite 1 replaces the previous path.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The native stand-in reads the process environment itself.
    /// </summary>
    private static void UseStorage(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), $"cdx-storage-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        setenv("CDX_STORAGE_FILE", path, 1);
    }

    private static Task<DSTTaskResponse> RunDst(DeviceType type, CancellationToken token)
    {
        EnvironmentCollection.UseWmi(Wmi);
        // DriveType takes the enum name, and the handle must match the DeviceID in the WMI JSON.
        var device = new StorageDeviceInfo { DriveHandleStr = "\\\\.\\PHYSICALDRIVE0", DriveType = type.ToString() };
        return new DSTTaskFactory().GetTask(Logger, device).ExecuteAsync(token, new Progress<int>(), new DSTTestInput());
    }

    [Fact]
    public async Task DstWithSmartData()
    {
        UseStorage(Smart);

        DSTTaskResponse response = await RunDst(DeviceType.MassStorageSata, CancellationToken.None);

        Assert.Equal((StatusId.Success, 236995701), (response.StatusId, response.ResultCode));
        StorageDriveInfo drive = response.DriveInfo;
        Assert.Equal(("WDC PC SN730", "WD-123", "11170101", 512110190592L, 512), (drive.DriveName, drive.SerialNumber, drive.FirmwareRevision, drive.DriveCapacityInBytes, drive.BytesPerSector));
        Assert.Equal(((short)41, 7), (drive.Temperature, drive.SSDWearPercent));
        Assert.Null(drive.NVMeHealthLog);
    }

    [Fact]
    public async Task DstWithNvmeData()
    {
        UseStorage(Nvme);

        DSTTaskResponse response = await RunDst(DeviceType.MassStorageNVMe, CancellationToken.None);

        StorageDriveInfo drive = response.DriveInfo;
        Assert.Equal((StatusId.Success, "NVME1", (short)37, 4), (response.StatusId, drive.SerialNumber, drive.Temperature, drive.SSDWearPercent));
        Assert.Equal((256UL, 10000UL, 2UL), (drive.NVMeHealthLog!.DataUnitWritten, drive.NVMeHealthLog.PowerOnHours, drive.NVMeHealthLog.MediaErrors));
        Assert.Null(drive.SMARTAttributes);
    }

    [Fact]
    public async Task DstCancelled()
    {
        UseStorage(Smart);

        // With an already cancelled token, the WMI details are still filled but SMART data is not.
        DSTTaskResponse response = await RunDst(DeviceType.MassStorageSata, new CancellationToken(true));

        Assert.Equal((StatusId.Cancelled, 736995800), (response.StatusId, response.ResultCode));
        Assert.Null(response.DriveInfo.SMARTAttributes);
        Assert.Equal("WDC PC SN730", response.DriveInfo.DriveName);
    }

    private static SMART_ATTR Attribute(byte id, byte value, params byte[] raw) => new() { attributeID = id, attributeValue = value, rawAttributeValue = raw };

    /// <summary>
    /// Attributes 173, 231 and 233 give 100 minus the value, so 90 gives 10. Attribute 177 gives
    /// its value as is, and 9 is not a wear attribute, so wear stays 0.
    /// </summary>
    [Theory]
    [InlineData(173, 90, 10)]
    [InlineData(231, 98, 2)]
    [InlineData(233, 60, 40)]
    [InlineData(177, 5, 5)]
    [InlineData(9, 5, 0)]
    public void WearComesFromTheWearAttributes(byte id, byte value, int wear)
    {
        var drive = new StorageDriveInfo { DriveType = DeviceType.MassStorageSata.ToString() };

        new DriveInfoHelper(Logger).CopyStorageDatatoDriveInfo(drive, new StorageData { smartAttributes = new() { Attribute(id, value, 1) } });

        Assert.Equal(wear, drive.SSDWearPercent);
    }

    [Theory]
    [InlineData(194)]
    [InlineData(190)]
    public void TemperatureIsTheLowByteOfItsAttribute(byte id)
    {
        EnvironmentCollection.UseWmi(Wmi);
        var drive = new StorageDriveInfo { DriveType = DeviceType.MassStorageSata.ToString() };
        var helper = new DriveInfoHelper(Logger);
        // The expected 45 is the first raw byte, 0x2D. The later bytes do not enter it, and the
        // WMI step that follows must leave it unchanged.
        helper.CopyStorageDatatoDriveInfo(drive, new StorageData { smartAttributes = new() { Attribute(id, 100, 0x2D, 0x01, 0x14) } });

        helper.PopulateDriveInfoFromWmi("\\\\.\\PHYSICALDRIVE0", drive);

        Assert.Equal((short)45, drive.Temperature);
    }

    [Fact]
    public void AFailedCopyClearsTheHealthData()
    {
        var drive = new StorageDriveInfo
        {
            DriveType = DeviceType.MassStorageNVMe.ToString(),
            NVMeHealthLog = new NVMeHealthLog { PercentageUsed = 9 },
            DriveHealthFlags = new() { "old" }
        };

        // Null input must clear every health field and reset wear to 0 rather than keep the old
        // values.
        new DriveInfoHelper(Logger).CopyStorageDatatoDriveInfo(drive, null!);

        Assert.Equal((null, null, null, 0), (drive.NVMeHealthLog, drive.SMARTAttributes, drive.DriveHealthFlags, drive.SSDWearPercent));
    }

    [Fact]
    public void IsSsdReadsTheDisksRotationalFlag()
    {
        // Picks the first block device by ordinal name, skipping loop and RAM disks, so the test
        // needs a Linux /sys/block. Both the PHYSICALDRIVE0 handle and the bare name must map to
        // that disk, and PHYSICALDRIVE99 must read as not an SSD.
        string disk = Directory.GetDirectories("/sys/block").Select(Path.GetFileName).OfType<string>()
            .Where(n => !n.StartsWith("loop") && !n.StartsWith("ram")).Order(StringComparer.Ordinal).First();
        bool rotational = File.ReadAllText($"/sys/block/{disk}/queue/rotational").Trim() == "1";

        Assert.Equal(!rotational, DriveHelper.IsSSD("\\\\.\\PHYSICALDRIVE0"));
        Assert.Equal(!rotational, DriveHelper.IsSSD(disk));
        Assert.False(DriveHelper.IsSSD("\\\\.\\PHYSICALDRIVE99"));
    }
}
