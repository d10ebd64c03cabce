namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	The base class for task metadata, consisting of only the task's name.
    /// 	Tasks that inherit from base task can be referenced by this name and called.
    /// 	This class is just the abstraction of task meta data, the concrete versions
    /// 	are instantiated to contain unique identifiying information about that task.
    /// </summary>
    public interface ITaskMetaData
	{
		/// <summary>
		/// 	The name of the task that the metadata represents.
		/// </summary>
		string TaskName { get; }

		/// <summary>
		/// 	The description of the task that the metadata represents.
		/// </summary>
		string TaskDescription { get; }

		/// <summary>
		/// 	The Guid value of the task that the metadata represents.
		/// </summary>
		Guid TaskGuid { get; }

		/// <summary>
		/// 	The version of the task that the metadata represents.
		/// </summary>
		Version TaskVersion { get; }
	}
}
