/*
 * Exposes read-only system family and vendor strings.
 */
namespace CDXCore.Interfaces
{
    public interface ISystemInformation
    {
        string Family { get; }

        string Vendor { get; }
    }
}
