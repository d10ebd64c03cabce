/*
 * Gives the host a ManagedAMDNPUStressTask, built with the supplied logger, through the
 * INPUTaskFactory interface.
 */
using CDXCore.Interfaces;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Data;
using Hp.Bridge.Client.BusinessLogic.CpuBL.Diagnostics;
using IXVEVO.Vision.Utils.Logging;
using CDXCore;

namespace TeldeNoNPU.Managed
{
    public class ManagedAMDNPUTaskFactory : INPUTaskFactory
    {
        public ICDXTask<NPUStressTestInput, NPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger)
            => new ManagedAMDNPUStressTask(logger);
    }
}
