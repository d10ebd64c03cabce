/*
 * Reports Family and Vendor as the fixed text "Unknown" on every read, without querying the
 * machine.
 */
using System.Management;
using CDXCore.Interfaces;

namespace CDXCore.BaseClasses;

public class SystemInformation : ISystemInformation
{
    public string Family
    {
        get
        {
            return "Unknown";
        }
    }
    public string Vendor
    {
        get
        {
            return "Unknown";
        }
    }
}
