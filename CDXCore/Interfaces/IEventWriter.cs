namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	The IEventWriter abstraction encapsulates the methods of monitoring an event - text values, with associated information.
    /// </summary>
    public interface IEventWriter
	{
		/// <summary>
		/// 	Writes event text values to the event provider.
		/// </summary>
		/// <returns>
		/// 	The result of the event write operation.
		/// </returns>
		Task<OverallResult> WriteEventAsync(string payload);

		/// <summary>
		/// 	Default method for writing from an unexpected type of caller
		/// </summary>
		Task<OverallResult> WriteEventsAsync(IList<string> payloadList);
	}
}
