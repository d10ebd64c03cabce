/*
 * Runs a sample diagnostic built from an I/O task and an interactive task, and lets the caller
 * choose which to run. DiagnoseAsync lists the task names in a prompt and keeps only the tasks
 * whose names come back. It runs those one after another with the same progress reporter and wraps
 * the responses with the diagnostic's metadata.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Tasks;

namespace CDXCore.Samples.Diagnostics
{
    internal partial class SampleDiagnostic : ICDXDiagnostic<SampleDiagnosis, SampleDiagnosis, SampleDiagnosticMetaData>
    {
        IUserInput? _userinput;
        readonly string _dataLocation;
        readonly IGetAddtionalTasks _getAdditional;

        public SampleDiagnostic(IUserInput userInput, string dataLocation, IGetAddtionalTasks getAddtional)
        {
            _userinput = userInput;
            _dataLocation = dataLocation;
            _getAdditional = getAddtional;
        }

        public async Task<SampleDiagnosis> DiagnoseAsync(CancellationToken cancellationToken, IProgress<int> progress, SampleDiagnosis input)
        {
            IList<ITaskResponse> taskResponses = [];

            List<ICDXTask<object, ITaskResponse, ITaskMetaData>> tasks = [];

            SampleIOTask iOTask = new SampleIOTask(_dataLocation);
            SampleInteractiveTask interactiveTask = new SampleInteractiveTask(_userinput);
            tasks.Add(iOTask);
            tasks.Add(interactiveTask);
            // Both tasks report the name "Sample Task", so the prompt reads "Task list is: Sample
            // Task, Sample Task.  Provide list to run" and the filter below keeps both tasks or
            // neither.
            var additional = await _getAdditional.VerifyUserWantsToRunTasks("Task list is: " + string.Join(", ", tasks.Select(t => t.MetaData.TaskName)) + ".  Provide list to run");
            // Only the tasks the caller named stay in the list. A null answer throws here.
            tasks.RemoveAll(t => !additional!.Contains(t.MetaData.TaskName));

            foreach (ICDXTask<object, ITaskResponse, ITaskMetaData> task in tasks)
            {
                ITaskResponse res = await task.ExecuteAsync(cancellationToken, progress, input);
                taskResponses.Add(res);
            }

            return new SampleDiagnosis(taskResponses, MetaData);
        }
    }
}
