/*
 * Runs a list of diagnostic tasks in order and folds their responses into a battery health result.
 * For each task, DiagnoseAsync awaits it and maps its numeric result code through the return code
 * mapper. It then builds a diagnostic ID from the response with one shared encoder and version
 * info, and writes a telemetry event for it. The responses and a fixed property dictionary end up
 * in BatteryHealthDiagnosis, which works out its status from those responses on every read.
 */
using CDXCore.BaseClasses;
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;
using CDXCore.Samples.Factories;
using CDXCore.Samples.Tasks;
using CDXCore.Samples.Utilities;
using CDXCore.Util.WindiagEncoder;
using Microsoft.Extensions.Logging;

namespace CDXCore.Samples.Diagnostics
{
    public class BatteryHealthDiagnosis : IDiagnosis
    {
        readonly IList<ITaskResponse> _taskResponses;
        readonly StatusId _overallResult;

        public ITaskResponse _overallResponse;
        /// <summary>
        /// Stays -1 until IsIssueFound meets the special interactive-task case, and nothing resets
        /// it afterwards.
        /// </summary>
        private int _resultCode = -1;

        public Dictionary<string, string> AdditionalData { get; } = [];

        public string PassID { get; set; } = string.Empty;
        public string FailID { get; set; } = string.Empty;
        


        /// <summary>
        /// The parameters named PassID and FailID shadow the properties, hence the this. prefix.
        /// props replaces the empty AdditionalData initializer, so the caller's dictionary instance
        /// is the one kept.
        /// </summary>
        public BatteryHealthDiagnosis(IList<ITaskResponse> taskResponses, Dictionary<string, string> props, ITaskMetaData metaData, string PassID = "", string FailID = "")
        {
            _taskResponses = taskResponses;
            AdditionalData = props;
            DiagnosticMetaData = metaData;
            this.PassID = PassID;
            this.FailID = FailID;
        }

        public StatusId OverallResult => IsIssueFound();

        /// <summary>
        /// Calls IsIssueFound only for its side effect on _resultCode, so this property is current
        /// even if OverallResult was never read.
        /// </summary>
        public int OverallResultCode { get { IsIssueFound(); return _resultCode; } }

        public ITaskResponse OverallDiagnosticResponse => _overallResponse;

        public ITaskMetaData DiagnosticMetaData { get; }

        public IList<ITaskResponse> TaskResponses => _taskResponses;

        /// <summary>
        /// Stops at the first IssueDetected response, so later ones are not examined. Only if that
        /// response comes from "Sample Interactive Task" with code 123456789 does _resultCode
        /// become 808123456. An empty list, or one without IssueDetected, yields NoIssuesDetected.
        /// </summary>
        private StatusId IsIssueFound()
        {
            foreach (ITaskResponse response in _taskResponses)
            {
                if (response.StatusId == StatusId.IssueDetected)
                {
                    if (response.TaskMetaData.TaskName == "Sample Interactive Task" && response.ResultCode == 123456789)
                    {
                        _resultCode = 808123456;
                    }
                    return StatusId.IssueDetected;
                }
            }

            return StatusId.NoIssuesDetected;
        }
    }

    internal partial class SampleBatteryDiagnostic : ICDXDiagnostic<BatteryHealthDiagnosis, object, TaskMetaData>
    {
        IUserInput? _userinput;
        readonly string _dataLocation;
        readonly IEventWriter _eventWriter;
        private readonly ILogger<SampleBatteryDiagnostic> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ITelemetryEvent _event;

        private IAppMetaData appMetaData = new AppMetaData();
        ISystemInformation systemInformation = new SystemInformation();

        public SampleBatteryDiagnostic(IEventWriter eventWriter, ILoggerFactory loggerFactory)
        {
            _eventWriter = eventWriter;
            _logger = loggerFactory.CreateLogger<SampleBatteryDiagnostic>();
            _loggerFactory = loggerFactory;
        }

        public async Task<BatteryHealthDiagnosis> DiagnoseAsync(CancellationToken cancellationToken, IProgress<int> progress, object input)
        {
            IList<ITaskResponse> taskResponses = [];

            IList<ICDXTask<object, ITaskResponse, ITaskMetaData>> tasks = [];

            SampleIOTask iOTask = new SampleIOTask(_dataLocation);
            SampleInteractiveTask interactiveTask = new SampleInteractiveTask(_userinput);

            string logMessage = "Task list is: " + string.Join(", ", tasks.Select(t => t.MetaData.TaskName)) + ".  Provide list to run";

            ITranslationManager translationManager = null!;
            IReturnCodeMapper returnCodeMapper = new CDXResourceMapper(translationManager, DiagnosticModule.Battery);
            WinDiagsEncoder winDiagsEncoder = new WinDiagsEncoder(_loggerFactory);
            DiagnosticID.WinDiagsVersionInfo winDiagsVersion = new()
            {
                TestId = 999,
                TestType = 1
            };

            foreach (ICDXTask<object, ITaskResponse, ITaskMetaData> task in tasks)
            {
                // Each task is awaited, mapped and reported before the next starts. An exception
                // from any step propagates, and no diagnosis is returned.
                ITaskResponse res = await task.ExecuteAsync(cancellationToken, progress, input);
                taskResponses.Add(res);
                ReturnCode returnCode = returnCodeMapper.MapReturnCode(res.ResultCode.ToString());
                DiagnosticID id = new DiagnosticID(_loggerFactory, res, returnCode, winDiagsEncoder, winDiagsVersion, appMetaData);


                ITelemetryEvent eventEntry = new EventEntry135(res, appMetaData, systemInformation, null);
                // The telemetry write is awaited, so a slow writer delays the next task.
                await _eventWriter.WriteEventAsync(eventEntry.GetPayload());

            }

            // Empty pass and fail IDs are passed here.
            return new BatteryHealthDiagnosis(taskResponses, GetBatteryProperties(), MetaData, "", "");
        }

        /// <summary>
        /// Builds a new dictionary on each call, so each diagnosis gets its own copy of the two
        /// sample entries.
        /// </summary>
        private Dictionary<string, string> GetBatteryProperties()
        {
            return new Dictionary<string, string>()
            {
                {"SampleProperty1", "Value1" },
                {"SampleProperty2", "Value2" }
            };
        }

    }
}
