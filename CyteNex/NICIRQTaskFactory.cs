/*
 * Builds a NativeIRQTask for one NIC device from the logger and device info it is given, creating
 * a new task on each GetTask call.
 */
using CDXCore.Interfaces;

using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;
using HP.Vision.Utils.Logging;

namespace CyteNex
{
   public class NICIRQTaskFactory : INICIRQTaskFactory
   {
      public ICDXTask<object, IRQTaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput)
      {
         return new NativeIRQTask(logger, nicTaskInput);
      }
   }
}
