/*
 * Builds a placeholder response with empty texts, a zero GUID, version 0.0.0, Undefined status and
 * result code -1.
 */
namespace CDXCore.BaseClasses;

public class NullTaskResponse : TaskResponse
{
    /// <summary>
    /// Start and end each read DateTime.UtcNow separately, so they can differ slightly.
    /// </summary>
    public NullTaskResponse() : base(string.Empty,
                                     string.Empty,
                                     string.Empty,
                                     DateTime.UtcNow,
                                     DateTime.UtcNow,
                                     Guid.Empty,
                                     new Version(0,0,0),
                                     StatusId.Undefined,
                                     -1,
                                     SolutionType.Undefined)
    { }
}
