/*
 * Fixed identity for the wireless IRQ task: a constant name, description and GUID, with the
 * executing assembly's version, or 1.0.0 when the assembly reports none.
 */
using CDXCore.Interfaces;
using System.Reflection;

namespace CyteNex
{
   public class NICWirelessIRQTaskMetaData : ITaskMetaData
   {
      public string TaskName => "WirelessIRQTask";
      public string TaskDescription => "Executes Native NIC Wireless IRQ Test on a NIC Device.";
      public Guid TaskGuid => new Guid("{4211F48E-A55B-4401-89C7-31D997F4E483}");
      public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
   }
}
