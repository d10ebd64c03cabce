/*
 * Sample task that asks the user for three inputs in turn and returns them in a response.
 * ExecuteAsync moves the work onto the thread pool with Task.Run and awaits the start, continue
 * and final prompts in order, reporting progress after each. Any failure is turned into a Failure
 * response rather than thrown.
 */
using CDXCore.Interfaces;
using CDXCore.BaseClasses;
using System.Threading.Tasks;

namespace CDXCore.Samples.Tasks
{
    internal class SampleInteractiveTask : ICDXTask<object, ITaskResponse, ITaskMetaData>
    {
        readonly IUserInput _userInput;

        public SampleInteractiveTask(IUserInput userinput)
        {
            _userInput = userinput;
        }

        public ITaskMetaData MetaData => new SampleInteractiveTaskMetaData();

        /// <summary>
        /// progress may be null, and every report uses ?. so nothing is reported in that case.
        /// </summary>
        public Task<ITaskResponse> ExecuteAsync(CancellationToken cancellationToken, IProgress<int>? progress, object inputArgs)
        {
            return Task.Run<ITaskResponse>(async () =>
            {
                DateTime startTime = DateTime.UtcNow;
                // Filled as each prompt succeeds, so a failed response still carries the answers
                // given so far.
                List<string> userResponses = [];

                try
                {
                    string initialInput = await _userInput.GetStartInputAsync("Please provide the initial input:");
                    userResponses.Add(initialInput);
                    progress?.Report(33);

                    string additionalInput = await _userInput.GetContinueInputAsync("Please provide additional input:");
                    userResponses.Add(additionalInput);
                    progress?.Report(66);

                    string finalInput = await _userInput.GetFinalInputAsync("Please provide the final input:");
                    userResponses.Add(finalInput);
                    progress?.Report(100);

                    return new InteractiveTaskResponse(startTime, DateTime.UtcNow, 0, "Task completed successfully.", StatusId.Success, userResponses, MetaData);
                }
                catch (Exception ex)
                {
                    // Every exception is caught, including one from a null _userInput, so the
                    // returned task completes normally. For example, a throw in the second prompt
                    // leaves one answer, with progress last reported at 33.
                    return new InteractiveTaskResponse(startTime, DateTime.UtcNow, -1, $"Task failed: {ex.Message}", StatusId.Failure, userResponses, MetaData);
                }
            });
        }

    }

    internal class SampleInteractiveTaskMetaData : ITaskMetaData
    {
        /// <summary>
        /// Shares the name "Sample Task" with SampleTaskMetaData, so name-based selection cannot
        /// tell the two tasks apart.
        /// </summary>
        public string TaskName => "Sample Task";

        public string TaskDescription => "This is a sample task for demonstration purposes.";

        public Guid TaskGuid { get; } = Guid.NewGuid();

        public Version TaskVersion => new Version("1.0.0");

        public SolutionType SolutionType => SolutionType.Undefined;
    }

    internal class InteractiveTaskResponse(DateTime start, DateTime stop, int ReturnCode, string ReturnDescription, StatusId status, List<string> userResponses, ITaskMetaData metaData) : ITaskResponse
    {
        readonly DateTime _start = start;
        readonly DateTime _stop = stop;
        readonly int _returnCode = ReturnCode;
        readonly string _returnDescription = ReturnDescription;
        readonly List<string> _userResponses = userResponses;
        readonly StatusId _status = status;
        public DateTime StartTime => _start;
        public DateTime EndTime => _stop;
        public StatusId StatusId => _status;
        public int ResultCode => _returnCode;
        public string ResultDescription => _returnDescription;
        public ITaskMetaData TaskMetaData { get; } = metaData;
    }
}
