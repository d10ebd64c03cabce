/*
 * Supplies the video memory diagnostic through the factory interface, building a new native-backed
 * task around the given logger on each call.
 */
using Hp.Bridge.Client.BusinessLogic.VideoBL.Diagnostics;
using HP.Vision.Utils.Logging;
using CDXCore.Interfaces;

namespace BrataLio
{
    public class VideoMemoryTaskFactory : IVideoMemoryTaskFactory
    {
        public ICDXTask<object, DecoupledVideoMemoryDiagnostic.VideoMemoryTaskResponse, ITaskMetaData> GetTask(ILogger logger)
        {
            return new NativeVideoMemoryTask(logger);
        }
    }
}
