/*
 * Creates a new NativePingTask on each GetTask call from the logger and device info; the ping
 * target is supplied later, to ExecuteAsync.
 */
using CDXCore.Interfaces;

using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;
using HP.Vision.Utils.Logging;

namespace CyteNex
{
   public class NICPingTaskFactory : INICPingTaskFactory
   {
      public ICDXTask<PingTestInput, ITaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo nicTaskInput)
      {
         return new NativePingTask(logger, nicTaskInput);
      }
   }
}
