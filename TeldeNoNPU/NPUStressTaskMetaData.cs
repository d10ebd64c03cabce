/*
 * Supplies fixed metadata for the NPU stress task: a constant name, description and GUID, with the
 * version read from the executing assembly.
 */
using CDXCore.Interfaces;
using System.Reflection;

namespace TeldeNoNPU
{
    public class NPUStressTaskMetaData : ITaskMetaData
    {
        public string TaskName => "NPUStressTask";
        public string TaskDescription => "This diagnostic will run the NPU Stress Test on all cores of the NPU";
        public Guid TaskGuid => Guid.Parse("{A08F19BF-2A81-4202-9338-05597B8F905F}");
        /// <summary>
        /// If the assembly carries no version, 1.0.0 is reported.
        /// </summary>
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new(1, 0, 0);
    }
}
