using CDXCore.Interfaces;

namespace CDXCore.BaseClasses;

/// <summary>
/// Holds the identity of a task: name, description, id and version. Fields are readonly, so values
/// are fixed once constructed; the parameterless form keeps the defaults.
/// </summary>
public class TaskMetaData : ITaskMetaData
{

    private readonly string _taskName = string.Empty;
    private readonly string _taskDescription = string.Empty;
    private readonly Guid _taskGuid = Guid.Empty;
    private readonly Version _taskVersion = new Version(1, 0);

    /// <summary>
    ///  Parameter less constuctor, needed for .NET serializer
    /// </summary>
    public TaskMetaData()
    {}

    /// <summary>
    /// Arguments are stored as given, with no null checks, so a null name or version passes
    /// straight through to the getters.
    /// </summary>
    public TaskMetaData(string taskName, string taskDescription, Guid taskGuid, Version taskVersion)
    {

        _taskName = taskName;
        _taskDescription = taskDescription;
        _taskGuid = taskGuid;
        _taskVersion = taskVersion;
    }

    public string TaskName
    {
        get { return _taskName; }
    }

    public string TaskDescription
    {
        get { return _taskDescription; }
    }
    /// <summary>
    ///  Returns the unique identifier for this task
    /// </summary>
    public Guid TaskGuid
    {
        get { return _taskGuid; }
    }
    /// <summary>
    ///  Returns the task module version 
    /// </summary>
    public Version TaskVersion
    {
        get { return _taskVersion; }
    }
}
