using System.Runtime.InteropServices;

namespace CDXCore.Samples.Tasks
{
    internal partial class SampleDRVTest
    {
        /// <summary>
        /// 	Runs the drive test of the native storage test library on the given drive handle.
        /// </summary>
        [DllImport("HPCDXTestsStorage.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RunNativeDRVTest(string driveHandle);
    }
}
