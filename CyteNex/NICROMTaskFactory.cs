/*
 * Creates a new NativeROMTask on each GetTask call, passing on the logger and the device info
 * received as romTaskInput without checking either.
 */
using CDXCore.Interfaces;

using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;

using HP.Vision.Utils.Logging;

namespace CyteNex
{
   public class NICROMTaskFactory : INICROMTaskFactory
   {
      public ICDXTask<ROMTestInput, ROMTaskResponse, ITaskMetaData> GetTask(ILogger logger, NICDeviceInfo romTaskInput)
      {
         return new NativeROMTask(logger, romTaskInput);
      }
   }
}
