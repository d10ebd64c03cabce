/*
 * Creates a new NativeATAFirmwareDSTTask bound to the given logger and storage device each time a
 * task is requested through the IDSTTaskFactory contract.
 */
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Data;
using Hp.Bridge.Client.BusinessLogic.StorageBL.Diagnostics;
using HP.Vision.Utils.Logging;

namespace IxleNix
{
    public class DSTTaskFactory : IDSTTaskFactory
    {
        public ICDXTask<DSTTestInput, DSTTaskResponse, ITaskMetaData> GetTask(ILogger logger, StorageDeviceInfo device)
        {
            return new NativeATAFirmwareDSTTask(logger, device);
        }
    }
}
