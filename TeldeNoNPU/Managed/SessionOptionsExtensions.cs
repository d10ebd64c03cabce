using Microsoft.ML.OnnxRuntime;

namespace TeldeNoNPU.Managed
{
    internal static class SessionOptionsExtensions
    {
        /// <summary>
        /// Appends the VitisAI execution provider by name, with its provider options.
        /// </summary>
        public static void AppendExecutionProvider_VitisAI(this SessionOptions options, Dictionary<string, string> providerOptions)
        {
            options.AppendExecutionProvider("VitisAI", providerOptions);
        }
    }
}
