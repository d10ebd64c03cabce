/*
 * Factory that wraps a storage device in a SampleHardwareTest. The as cast yields null instead of
 * throwing if that task does not convert to the requested interface type.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;
using CDXCore.Samples.Tasks;

namespace CDXCore.Samples.Factories
{
    internal class SampleHardwareTaskFactory(SampleHardwareTaskFactory.TaskType taskType) : ISampleHardwareTaskFactory
    {
        public enum TaskType
        {
            Fusion,
            Native
        }

        public ICDXTask<object, ITaskResponse?, ITaskMetaData> GetTask(StorageDevice device)
        {
            return new SampleHardwareTest(device) as ICDXTask<object, ITaskResponse?, ITaskMetaData>;
        }
    }
}
