using CDXCore.BaseClasses;

namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	The abstract class that defines the fields associated with an task's result - it's
    /// 	status, exit code, end time, corresponding MetaData, and anything extra for the specfic
    /// 	task type.
    /// </summary>
    public interface ITaskResponse
	{
		/// <summary>
		/// 	Provides the MetaData base class type for the result.
		/// 	Cannot be specified as the specific event's type because of
		/// 	how the result is used in other places.
		/// </summary>
		ITaskMetaData TaskMetaData { get; }

		/// <summary>
		/// 	Time that the event started executing.
		/// </summary>
		DateTime StartTime { get; }

		/// <summary>
		/// 	Time that the event ended executing.
		/// </summary>
		DateTime EndTime { get; }

		/// <summary>
		/// 	Describes what happened to the event overall, without regard for
		/// 	the event output.  E.G. if it ran or didn't run.
		/// 
		/// 	Defaults to "NOT RUN"
		/// </summary>
		StatusId StatusId { get; }

		/// <summary>
		/// 	Represents the result of the event.  Should be obtainable without specific knowledge
		/// 	of the task (same as V4)
		/// </summary>
		int ResultCode { get; }

		/// <summary>
		/// 	Derived from the ResultCode result.
		/// 	Should be obtainable without specific knowledge of the task (same as V4)
		/// </summary>
		string ResultDescription { get; }
	}
}
