/*
 * Names the diagnostic modules, counting from Audio at 0; Undefined comes last at 12, not -1.
 */
namespace CDXCore
{
	/// <summary>
	/// 	Enumerates the diagnostic modules
	/// </summary>
	public enum DiagnosticModule
    {
        Audio,
        Battery,
        Performance,
        Video,
        Camera,
        CPU,
        Storage,
        Motherboard,
        Network,
        HID,
        OperatingSystem,
        Driver,
        Undefined
    }
}
