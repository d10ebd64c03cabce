/*
 * Runs hardware tasks against the devices the collector reports. On the first call, or whenever
 * the cached list is empty, it collects the devices and caches them. For each device it asks the
 * factory for a task, and runs the task only if it is a hardware test whose metadata lists the
 * device's name as supported. The responses are gathered into a SampleDiagnosis, and progress and
 * cancellation are passed through to each task.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Tasks;

namespace CDXCore.Samples.Diagnostics
{
    internal class SampleHardwareDiagnostic : ICDXDiagnostic<SampleDiagnosis, object, SampleDiagnosticMetaData>
    {
        private IUserInput _userinput;
        private readonly string _dataLocation;
        private readonly IGetAddtionalTasks _getAdditional;
        private ICDXTask<object, ITaskResponse, ITaskMetaData> _task;
        private IList<IDevice> _deviceList;
        private readonly IDeviceCollector _deviceCollector;
        private readonly IEventWriter _eventWriter;
        private readonly ISampleHardwareTaskFactory _factory;

        public SampleDiagnosticMetaData MetaData { get; } = new SampleDiagnosticMetaData();

        public SampleHardwareDiagnostic(IDeviceCollector deviceCollector, IEventWriter eventWriter, ISampleHardwareTaskFactory factory)
        {
            _deviceCollector = deviceCollector;
            _eventWriter = eventWriter;
            _factory = factory;
        }

        public async Task<SampleDiagnosis> DiagnoseAsync(CancellationToken cancellationToken, IProgress<int> progress, object input)
        {

            IList<ITaskResponse> taskResponseList = new List<ITaskResponse>();


            // A non-empty list is reused on later calls, so devices attached after it was
            // collected are not picked up.
            if (_deviceList == null || _deviceList.Count <= 0)
            {
                _deviceList = await _deviceCollector.CollectDevicesAsync();
            }

            foreach (IDevice device in _deviceList)
            {

                // Every collected device must be a StorageDevice, since any other IDevice makes
                // this cast throw InvalidCastException.
                _task = _factory.GetTask((StorageDevice)device);
                if (_task is ICDXTask<object, SampleHardwareTestResponse, SampleHardwareTestMetaData> hardwareTask)
                {
                    var metaData = hardwareTask.MetaData;

                    if (metaData != null && metaData.SupportedDevices.Contains(device.Name))
                    {
                        ITaskResponse response = await hardwareTask.ExecuteAsync(cancellationToken, progress, device);
                        taskResponseList.Add(response);

                    }

                }
            }

            return new SampleDiagnosis(taskResponseList, MetaData);
        }
    }


}
