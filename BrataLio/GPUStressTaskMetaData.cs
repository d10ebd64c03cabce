/*
 * Describes the GPU stress task with a fixed name, description and identifier; its version comes
 * from the assembly holding this code, or 1.0.0 when that assembly has none.
 */
using CDXCore.Interfaces;
using System;
using System.Reflection;

namespace BrataLio
{
    public class GPUStressTaskMetaData : ITaskMetaData
    {
        public string TaskName => "GPUStressTask";

        public string TaskDescription => "This diagnostic will run the GPU Stress Test on the selected graphics adapter";

        public Guid TaskGuid => new Guid("{A2C3D4E5-F6A7-4B8C-9D0E-1F2A3B4C5D6E}");
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
}
