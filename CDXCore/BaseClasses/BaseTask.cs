/*
 * Base for executable tasks: subclasses supply the metadata and the async body, and use the
 * helpers to build a TaskResponse stamped with that metadata.
 */
using CDXCore.Interfaces;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CDXCore.BaseClasses
{
    public abstract class BaseTask : ICDXTask<Object, ITaskResponse, ITaskMetaData>
    {
        public abstract ITaskMetaData MetaData { get; }

        public abstract Task<ITaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int> progress, Object inputArgs);

        protected TaskResponse GetNewTaskResponse(DateTime startTime, StatusId status, string errorDescription, int returnCode, string duid = "")
        {
            // The end time is taken when this is called, so call it once the task's work is
            // finished; the solution type is always Undefined.
            return new TaskResponse(MetaData.TaskName, MetaData.TaskDescription, errorDescription, startTime, DateTime.UtcNow, MetaData.TaskGuid, MetaData.TaskVersion, status, returnCode, SolutionType.Undefined, "", 0);
        }

        protected string GetCurrentAssemblyVersion()
        {
            // GetCallingAssembly reports the assembly of the method that called this helper.
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }
    }
}
