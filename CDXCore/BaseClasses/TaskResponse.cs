using CDXCore.Interfaces;

namespace CDXCore.BaseClasses;

public class TaskResponse : ITaskResponse
{
    private string _name = string.Empty;
    private string _duid = string.Empty;
    private string _description = string.Empty;
    private string _errorDescription = string.Empty;
    private DateTime _startTime = DateTime.MinValue;
    private DateTime _endTime = DateTime.MinValue;

    private Guid _testId = Guid.Empty;
    private Version _taskVersion = new Version(0,0,0,0);

    private StatusId _statusId = StatusId.Undefined;
    private int _resultCode = -1;
    private int _serviceCode = -1;
    private SolutionType _solutionType = SolutionType.Undefined;


    /// <summary>
    ///     For serialization purposes
    /// </summary>
    public TaskResponse()
    {
    }

    /// <summary>
    /// With a null task, name, description and version keep their defaults. DUID, id, service code
    /// and solution type are never set here; TaskMetaData is the task's, or built from the defaults.
    /// </summary>
    public TaskResponse(BaseTask task, int returnCode, StatusId statusId, DateTime startTime, DateTime stopTime)
    {
        if (task != null)
        {
            _name = task.MetaData.TaskName;
            _description = task.MetaData.TaskDescription;
            _taskVersion = task.MetaData.TaskVersion;
        }
        _startTime   = startTime;
        _endTime     = stopTime;
        _resultCode  = returnCode;
        _statusId    = statusId;
        TaskMetaData = task?.MetaData ?? new TaskMetaData(_name, _description, _testId, _taskVersion);
    }

    /// <summary>
    /// TaskMetaData is taken as given; the other constructors build it from their own name,
    /// description, id and version, or copy it.
    /// </summary>
    public TaskResponse (ITaskMetaData taskMetaData, string name, string duid, string description, string errorDescription, DateTime startTime, DateTime endTime, Guid testId,
                         Version taskVersion, StatusId statusId, int resultCode, int serviceCode, SolutionType solutionType)
    {
        TaskMetaData = taskMetaData;
        _name = name;
        _duid = duid;
        _description = description;
        _errorDescription = errorDescription;
        _startTime = startTime;
        _endTime = endTime;
        _testId = testId;
        _taskVersion = taskVersion;
        _statusId = statusId;
        _resultCode = resultCode;
        _serviceCode = serviceCode;
        _solutionType = solutionType;
    }

    /// <summary>
    /// The service code defaults to 0 here, while the field default elsewhere is -1. The id is
    /// taken from the arguments, and TaskMetaData is built from them.
    /// </summary>
    public TaskResponse(string name, string description, string errorDescription, DateTime startTime, DateTime endTime, Guid testId,
                         Version version, StatusId statusId, int resultCode, SolutionType solutionType, string duid="", int serviceCode=0)
    {
        _name = name;
        _description = description;
        _errorDescription = errorDescription;
        _startTime = startTime;
        _endTime = endTime;
        _taskVersion = version;
        _testId = testId;
        _statusId = statusId;
        _resultCode = resultCode;
        _solutionType = solutionType;
        _duid = duid;
        _serviceCode = serviceCode;
        TaskMetaData = new TaskMetaData(name, description, testId, version);
    }

    /// <summary>
    /// Copy constructor; a null source leaves all defaults and a null TaskMetaData.
    /// </summary>
    public TaskResponse(TaskResponse inComing)
    {
        if (inComing != null)
        {
            _name = inComing.TaskName;
            _description = inComing.TaskDescription;
            _duid = inComing.DUID;
            _errorDescription = inComing.ResultDescription;
            _startTime = inComing.StartTime;
            _endTime = inComing.EndTime;
            _testId = inComing.TaskGuid;
            _taskVersion = inComing.TaskVersion;
            _statusId = inComing.StatusId;
            _serviceCode = inComing.ServiceCode;
            _resultCode = inComing.ResultCode;
            _solutionType = inComing.SolutionType;
            TaskMetaData = inComing.TaskMetaData;
        }
    }

    /// <summary>
    ///     Gets the readable name of the task. This information is commonly displayed to a end user.
    ///     Example: IXVEVO Battery Check
    /// </summary>
    public string TaskName
    {
        get { return _name; }
    }

    /// <summary>
    ///     Gets the description of the overall task being performed.
    ///     This information is commonly displayed to a end user.
    ///     Example: Performs tests to check the status of the batteries. 
    /// </summary>
    public string TaskDescription
    {
        get { return _description; }
    }

    /// <summary>
    /// Gets the descriptive information related to the result provided by a task diagnostic. This
    ///     can be used to describe why the diagnostic failed, or the results of the diagnostic function. 
    /// </summary>
    public string ResultDescription
    {
        get { return _errorDescription; }
    }

    /// <summary>
    /// Get the time which the online/offline task initially started to execute.
    /// </summary>
    public DateTime StartTime
    {
        get { return _startTime; }
    }

    /// <summary>
    /// Get the time which the online/offline task completed execution.
    /// </summary>
    public DateTime EndTime
    {
        get { return _endTime; }
    }

    /// <summary>
    /// Gets the unique identifier of the online/offline task
    /// </summary>
    public Guid TaskGuid
    {
        get { return _testId; }
    }

    /// <summary>
    /// Gets the task module version 
    /// </summary>
    public Version TaskVersion
    {
        get { return _taskVersion; }
    }

    /// <summary>
    ///  Returns the overall identification for the status as a whole.
    /// </summary>
    public StatusId StatusId
    {
        get { return _statusId; }
    }

    /// <summary>
    ///  Returns the resulting code of the task.
    /// </summary>
    public int ResultCode
    {
        get { return _resultCode; }
    }

    public int ServiceCode
    {
        get { return _serviceCode; }
    }

    public string DUID
    {
        get { return _duid; }
    }

    public SolutionType SolutionType
    {
        get { return _solutionType; }
    }

    /// <summary>
    /// EventEntry135 reads its task name, version and id from here.
    /// </summary>
    public ITaskMetaData TaskMetaData { get; }

    /// <summary>
    /// The only value that can change after construction.
    /// </summary>
    public void SetServiceCode(int servicecode)
    {
        _serviceCode = servicecode;
    }
}
