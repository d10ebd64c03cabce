/*
 * Fixed identity for the wired ping task: a constant name, description and GUID; the version comes
 * from the executing assembly and falls back to 1.0.0 when absent.
 */
using CDXCore.Interfaces;
using System.Reflection;

namespace CyteNex
{
   public class NICWiredPingTaskMetaData : ITaskMetaData
   {
      public string TaskName => "WiredPingTask";
      public string TaskDescription => "Executes Native NIC Wired Ping Test on a NIC Device.";
      public Guid TaskGuid => new Guid("{37262ECB-73A4-43A4-84F0-67D1AD1876CD}");
      public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
   }
}
