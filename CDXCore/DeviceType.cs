/*
 * Lists PNP device categories as an enum whose members take implicit values counting up from zero.
 */
namespace CDXCore
{
    /// <summary>
    /// Enumerates the types of PNP Devices.
    /// </summary>
    public enum DeviceType
    {
		/// <summary>
		/// Any is 0, so a default DeviceType value reads as Any.
		/// </summary>
		Any,
		Audio,
		Battery,
		BluetoothController,
		BluetoothPort,
		Camera,
		Computer,
		DisplayAdapter,
		Dock,
		Driver,
		HIDKeyboard,
		HIDMouse,
		HIDPhone,
		HIDPointingDevice,
		HIDPowerButton,
		/// <summary>
		/// MassStorageAny is a separate member beside the NVMe, Sata, SCSI and Volume storage
		/// kinds; inserting or reordering members shifts every later value.
		/// </summary>
		MassStorageAny,
		MassStorageNVMe,
		MassStorageSata,
		MassStorageSCSI,
		MassStorageVolume,
		Memory,
		Monitor,
		Motherboard,
		MotherboardDevice,
		NeuralProcessor,
		NIC,
		NICBluetooth,
		NICVirtual,
		NICWired,
		NICWireless,
		Power,
		Processor,
		StorageControllerGeneric,
		StorageControllerIDE,
		StorageControllerNVMe,
		StorageControllerSAS,
		StorageControllerSASRaid,
		StorageControllerSata,
		StorageControllerSataRaid,
		System,
		Thunderbolt,
		USBController,
		USBHub,
		USBPort
	}
}
