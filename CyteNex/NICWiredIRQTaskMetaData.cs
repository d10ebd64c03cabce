/*
 * Fixed identity for the wired IRQ task: a constant name, description and GUID, with the version
 * read from the executing assembly, or 1.0.0 when that is null.
 */
using CDXCore.Interfaces;
using System.Reflection;

namespace CyteNex
{
   public class NICWiredIRQTaskMetaData : ITaskMetaData
   {
      public string TaskName => "WiredIRQTask";
      public string TaskDescription => "Executes Native NIC Wired IRQ Test on a NIC Device.";
      public Guid TaskGuid => new Guid("{372E7859-3F28-49E6-A3F2-5EEF36F95CE8}");
      public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
   }
}
