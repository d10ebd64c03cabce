/*
 * Builds one storage task per device given at construction, then runs the tasks one after another,
 * each with the incoming SampleDiagnosis as input. Each response is wrapped in an EventEntry135,
 * its payload is written through the event writer, and the response is added to the result. The
 * responses are returned as a SampleStorageDiagnosis.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CDXCore.BaseClasses;
using CDXCore.Interfaces;

namespace CDXCore.Samples.Diagnostics
{
    public class SampleStorageHealthDiagnostic : ICDXDiagnostic<SampleStorageDiagnosis, SampleDiagnosis, SampleDiagnosticMetaData>
    {
        private IList<StorageDevice> _devices;
        private IEventWriter _eventWriter;
        private readonly ISampleStorageTaskFactory _factory;

        public SampleDiagnosticMetaData MetaData { get; } = new SampleDiagnosticMetaData();

        public SampleStorageHealthDiagnostic(IList<StorageDevice> devices, IEventWriter eventWriter, ISampleStorageTaskFactory taskFactory)
        {
            _devices = devices;
            _eventWriter = eventWriter;
            _factory = taskFactory;
        }

        public async Task<SampleStorageDiagnosis> DiagnoseAsync(CancellationToken cancellationToken, IProgress<int> progress, SampleDiagnosis input)
        {
            IList<ITaskResponse> taskResponses = new List<ITaskResponse>();
            IList<ICDXTask<object, ITaskResponse, ITaskMetaData>> diagnosticTaskList = new List<ICDXTask<object, ITaskResponse, ITaskMetaData>>();

            //Sample Test only
            foreach (var device in _devices)
            {
                var storageTask = _factory.GetTask(device);

                diagnosticTaskList.Add(storageTask);
                
            }

            // Tasks are awaited in turn, not in parallel. An exception from a task or from the
            // event write ends the method, and the responses gathered so far are lost.
            foreach (var task in diagnosticTaskList)
            {
                var response = await task.ExecuteAsync(cancellationToken, progress, input); 


                // Only the response is supplied; the other arguments are null or empty strings.
                ITelemetryEvent eventEntry = new EventEntry135(response, null, null, null, "", "", "", "");

                await _eventWriter.WriteEventAsync(eventEntry.GetPayload());

                taskResponses.Add(response);
            }

            return new SampleStorageDiagnosis(taskResponses, MetaData);

       
        }

    }
}
