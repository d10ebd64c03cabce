/*
 * Fixed identity for the wireless ping task: a constant name, description and GUID; the version is
 * the executing assembly's, or 1.0.0 when that version is null.
 */
using CDXCore.Interfaces;
using System.Reflection;

namespace CyteNex
{
   public class NICWirelessPingTaskMetaData : ITaskMetaData
   {
      public string TaskName => "WirelessPingTask";
      public string TaskDescription => "Executes Native NIC Wireless Ping Test on a NIC Device.";
      public Guid TaskGuid => new Guid("{CF255497-7F42-4CD7-B111-295D3EAAB2CC}");
      public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
   }
}
