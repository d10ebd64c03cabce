/*
 * Exposes read-only application details: command, application name, version, package version and
 * session id.
 */
namespace CDXCore.Interfaces
{
    public interface IAppMetaData
    {
        string Command { get; }

		string Application { get; }

		Version Version { get; }

		string PackageVersion { get; }

		Guid SessionID { get; }
	}
}
