/*
 * Placeholder response for a task that could not run: it keeps the given metadata and reports a
 * not-run status, result code -1 and a fixed description.
 */
using CDXCore.Interfaces;
using System;

namespace CDXCore.BaseClasses
{
    public class DefaultTaskResponse : ITaskResponse
    {
        public DefaultTaskResponse(ITaskMetaData taskMetaData)
        {
            _taskMetaData = taskMetaData;
        }

        public ITaskMetaData TaskMetaData => _taskMetaData;
        /// <summary>
        /// Both times are read from the clock on each access, so two reads can return different
        /// values.
        /// </summary>
        public DateTime StartTime => DateTime.UtcNow;
        public DateTime EndTime => DateTime.UtcNow;
        public StatusId StatusId => StatusId.DiagnosticNotRun;
        public int ResultCode => -1;
        public string ResultDescription => "Task unable to be run";

        ITaskMetaData _taskMetaData;
    }
}
