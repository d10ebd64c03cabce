namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	Presents an interface that all Telemetry Event types have to implement, including the objects defined as parts
    /// 	of the V5 CDX architecture.
    /// </summary>
    public interface ITelemetryEvent
	{
		/// <summary>
		/// 	Gets the payload of the telemetry event.  Payload serializer validates this against
		/// 	the Json schema prior to sending.
		/// </summary>
		/// <returns>
		/// 	A string containing the serialized payload.  The payload must validate successfully against the json schema.  It is essentially the entire record sent to Kusto.
		/// </returns>
		string GetPayload();
	}
}
