/*
 * Supplies the GPU stress diagnostic through the factory interface, building a new native-backed
 * task around the given logger on each call.
 */
using Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics;
using HP.Vision.Utils.Logging;
using CDXCore.Interfaces;

namespace BrataLio
{
    public class GPUStressTaskFactory : IGPUStressTaskFactory
    {
        public ICDXTask<Hp.Bridge.Client.BusinessLogic.VideoBL.GPUStressTestInput, GPUStressTaskResponse, ITaskMetaData> GetTask(ILogger logger)
        {
            return new NativeGPUStressTask(logger);
        }
    }
}
