/*
 * Sample I/O task that pauses for two seconds and reports where its data would be written under a
 * given folder. The response carries timing, a return code, a status and that location, and the
 * task's metadata is rebuilt on every read.
 */
using CDXCore.BaseClasses;
using CDXCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CDXCore.Samples.Tasks
{
    internal class SampleIOTask : ICDXTask<object, ITaskResponse, ITaskMetaData>
    {
        readonly string _fileLocation;
        public ITaskMetaData MetaData => new SampleTaskMetaData();

        public SampleIOTask(string fileLocation)
        {
            _fileLocation = fileLocation;
        }

        public Task<ITaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, object inputArgs)
        {
            // A null location also takes this branch, because null differs from string.Empty.
            // Concatenation then yields just "\\written".
            if (_fileLocation != string.Empty)
            {
                DateTime startTime = DateTime.UtcNow;
                // Sleeps on the calling thread and does not check the cancellation token, so the
                // method returns an already completed task only after the full two seconds.
                Thread.Sleep(2000);
                // Only the path is composed, so "C:\data" becomes "C:\data\written". Nothing here
                // touches the file system.
                string file = _fileLocation + "\\written";
                DateTime endTime = DateTime.UtcNow;
                return Task.FromResult<ITaskResponse>(new IOTaskResponse(startTime, endTime, 0, "I/O operation completed successfully.", StatusId.Success, file, MetaData));
            }

            DateTime currentTime = DateTime.UtcNow;
            DateTime endTime1 = DateTime.UtcNow;
            // An empty location gives code -1, Failure status and an empty data location.
            return Task.FromResult<ITaskResponse>(new IOTaskResponse(currentTime, endTime1, -1, "Invalid input argument. Expected a string representing data location.", StatusId.Failure, string.Empty, MetaData));
        }
    }

    internal class SampleTaskMetaData : ITaskMetaData
    {
        public string TaskName => "Sample Task";

        public string TaskDescription => "This is a sample task for demonstration purposes.";

        public Guid TaskGuid { get; } = Guid.NewGuid();

        public Version TaskVersion => new Version("1.0.0");

        public List<string> SampleStringList => new List<string>();
    }

    /// <summary>
    /// The parameter order differs from the hardware test response: return code and description
    /// come before the status.
    /// </summary>
    internal class IOTaskResponse(DateTime start, DateTime stop, int ReturnCode, string ReturnDescription, StatusId status, string dataWrittenLocation, ITaskMetaData metaData) : ITaskResponse
    {
        readonly DateTime _start = start;
        readonly DateTime _stop = stop;
        readonly int _returnCode = ReturnCode;
        readonly string _returnDescription = ReturnDescription;
        readonly string _dataWrittenLocation = dataWrittenLocation;
        readonly StatusId _status = status;
        public DateTime StartTime => _start;
        public DateTime EndTime => _stop;
        public StatusId StatusId => _status;
        public int ResultCode => _returnCode;
        public string ResultDescription => _returnDescription;
        public string DataWrittenLocation => _dataWrittenLocation;
        public ITaskMetaData TaskMetaData { get; } = metaData;
    }
}
