/*
 * Runs a 32x32 image classifier through ONNX Runtime with the VitisAI execution provider.
 * Initialize first adds a native DLL folder, found two levels above the data directory, to the
 * process search path. It then checks the model, config and xclbin files, builds a session with
 * VitisAI provider options, and stores one 1x3x32x32 float input taken from an image file or from
 * random values. RunInference reuses that stored session and input on every call, and throws if
 * Initialize has not completed. Dispose releases the session and removes the added DLL directory.
 */
using IXVEVO.Vision.Utils.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using StatusId = CDXCore.StatusId;
using System.IO;
using System;

namespace TeldeNoNPU.Managed
{
    internal class AMDInferenceEngine : IDisposable
    {
        private readonly IXVEVO.Vision.Utils.Logging.ILogger _logger;
        /// <summary>
        /// Null until Initialize creates it; RunInference checks it together with _initialized.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Set only as the last step of Initialize, so any exception during setup leaves the engine
        /// unusable and RunInference refuses to run.
        /// </summary>
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Replaced in Initialize by a list holding one tensor named "input"; the empty starting
        /// list never reaches Run because RunInference requires initialization.
        /// </summary>
        List<NamedOnnxValue> _inputs = new List<NamedOnnxValue>();

        /// <summary>
        /// Cookie returned by AddDllDirectory; zero means no directory was added, and Dispose only
        /// removes a non-zero cookie.
        /// </summary>
        private nint _dllDirCookie = IntPtr.Zero;

        /// <summary>
        /// Flag values for SetDefaultDllDirectories: the default system directories plus any
        /// directories added with AddDllDirectory.
        /// </summary>
        private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        private const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint AddDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool RemoveDllDirectory(nint cookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        public AMDInferenceEngine(IXVEVO.Vision.Utils.Logging.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Derives the native DLL folder from dataDirectory and registers it for native loads. For
        /// example, with dataDirectory X\A\B the root is X and the folder tried is
        /// X\runtimes\win-x64\native; if that folder is missing, X itself is added. Failures of
        /// either Windows call are only logged, so Initialize continues and a missing native
        /// library shows up later, when the provider is appended or the session is created.
        /// </summary>
        private void SetupDllSearchPath(string dataDirectory)
        {
            var fusionRoot = Path.GetFullPath(Path.Combine(dataDirectory, "..", ".."));
            var nativeDir = Path.Combine(fusionRoot, "runtimes", "win-x64", "native");

            _logger?.Normal((int)StatusId.Default, $"Fusion root: {fusionRoot}", nameof(AMDInferenceEngine));
            _logger?.Normal((int)StatusId.Default, $"Native DLL path: {nativeDir}", nameof(AMDInferenceEngine));

            if (!Directory.Exists(nativeDir))
            {
                _logger?.Normal((int)StatusId.Default, "Native path doesn't exist, trying fusionRoot", nameof(AMDInferenceEngine));
                nativeDir = fusionRoot;
            }

            // Changes the process-wide default search order, so directories added with
            // AddDllDirectory are searched by later loads anywhere in the process, not just by
            // this class.
            if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | LOAD_LIBRARY_SEARCH_USER_DIRS))
            {
                int err = Marshal.GetLastWin32Error();
                _logger?.Normal((int)StatusId.Default, $"SetDefaultDllDirectories failed: {err}", nameof(AMDInferenceEngine));
            }

            _dllDirCookie = AddDllDirectory(nativeDir);
            if (_dllDirCookie == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                _logger?.Normal((int)StatusId.Default, $"AddDllDirectory failed for {nativeDir}: error {err}", nameof(AMDInferenceEngine));
            }
            else
            {
                _logger?.Normal((int)StatusId.Default, $"Added DLL directory: {nativeDir}", nameof(AMDInferenceEngine));
            }
        }

        /// <summary>
        /// Must complete before RunInference. The DLL search path is set first so the provider's
        /// native libraries can be found when the provider is appended and the session is built.
        /// The model, config and xclbin files are required and throw FileNotFoundException if
        /// absent; the image file is optional.
        /// </summary>
        public void Initialize(string dataDirectory, string modelFile,
            string configFile, string xclbinFile, string imageFile)
        {
            SetupDllSearchPath(dataDirectory);

            var modelPath = Path.Combine(dataDirectory, modelFile);
            var configPath = Path.Combine(dataDirectory, configFile);
            var xclbinPath = Path.Combine(dataDirectory, xclbinFile);
            var imagePath = Path.Combine(dataDirectory, imageFile);

            // Validate required files exist
            if (!File.Exists(modelPath))
            {
                throw new FileNotFoundException($"Model file not found: {modelPath}");
            }
            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException($"Config file not found: {configPath}");
            }
            if (!File.Exists(xclbinPath))
            {
                throw new FileNotFoundException($"XCLBIN file not found: {xclbinPath}");
            }

            _logger?.Normal((int)StatusId.Default, $"Initializing VitisAI with model: {modelPath}", nameof(AMDInferenceEngine));

            // Disposed when Initialize returns; by then the session has already been created from
            // it.
            using var options = new SessionOptions();

            var cacheDir = dataDirectory;
            // Passed to the VitisAI provider as key/value strings; the cache directory is the data
            // directory itself and the cache key is a fixed string.
            var fusionProviderOptions = new Dictionary<string, string>
            {
                {"config_file", configPath},
                {"cacheDir", cacheDir},
                {"cacheKey", "modelcachekey"},
                {"xclbin", xclbinPath}
            };

            // always a good idea to capture logging information to diagnose test harness problems
            _logger?.Normal((int)StatusId.Default, $"VitisAI cacheDir: {cacheDir}", nameof(AMDInferenceEngine));
            _logger?.Normal((int)StatusId.Default, $"VitisAI config_file: {configPath}", nameof(AMDInferenceEngine));
            _logger?.Normal((int)StatusId.Default, $"VitisAI xclbin: {xclbinPath}", nameof(AMDInferenceEngine));

            try
            {
                // Any failure is rethrown as a plain Exception whose message names the provider,
                // with the original kept as the inner exception.
                options.AppendExecutionProvider_VitisAI(fusionProviderOptions);
                _logger?.Normal((int)StatusId.Default, "VitisAI Execution Provider appended", nameof(AMDInferenceEngine));
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to append VitisAI execution provider: {ex.Message}", ex);
            }

            _logger?.Normal((int)StatusId.Default, $"Creating InferenceSession from: {modelPath}", nameof(AMDInferenceEngine));
            _logger?.Normal((int)StatusId.Default, $"ONNX Runtime version: {typeof(InferenceSession).Assembly.GetName().Version}", nameof(AMDInferenceEngine));

            try
            {
                // Failures here are logged with the inner exception message and rethrown
                // unchanged, leaving _session null.
                _session = new InferenceSession(modelPath, options);
            }
            catch (Exception ex)
            {
                _logger?.Error((int)StatusId.Default, $"InferenceSession creation failed: {ex.Message}", nameof(AMDInferenceEngine));
                _logger?.Error((int)StatusId.Default, $"Inner exception: {ex.InnerException?.Message}", nameof(AMDInferenceEngine));
                throw;
            }
            _logger?.Normal((int)StatusId.Default, "ONNX Session created successfully", nameof(AMDInferenceEngine));

            // Validate session inputs/outputs
            _logger?.Normal((int)StatusId.Default, $"Model inputs: {_session.InputMetadata.Count}, outputs: {_session.OutputMetadata.Count}", nameof(AMDInferenceEngine));

            // Logs each input's name and shape, such as 1x3x32x32; nothing here compares them with
            // the tensor built below.
            foreach (var input in _session.InputMetadata)
            {
                _logger?.Normal((int)StatusId.Default,
                    $"Input '{input.Key}': {string.Join("x", input.Value.Dimensions)}", nameof(AMDInferenceEngine));
            }

            // Preprocess image for CIFAR-100
            float[] tensorData;
            // A missing image is not an error: a random tensor of the same 3072 values (3*32*32)
            // is used instead and a warning is logged.
            if (File.Exists(imagePath))
            {
                tensorData = PreprocessImage(imagePath);
            }
            else
            {
                // Generate random 32x32x3 input if no image provided
                tensorData = GenerateRandomInput(3 * 32 * 32);
                _logger?.Warn((int)StatusId.Default, $"Image file not found, using random input: {imagePath}", nameof(AMDInferenceEngine));
            }

            // Wraps the 3072 values as a batch of one with shape 1x3x32x32; the array length must
            // equal the product of the shape, 1*3*32*32.
            var inputTensor = new DenseTensor<float>(tensorData, new[] { 1, 3, 32, 32 });
            // Binds the tensor under the name "input"; ONNX Runtime matches inputs by name, so the
            // model's input must have that name.
            _inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input", inputTensor)
            };

            _initialized = true;
            _logger?.Normal((int)StatusId.Default, "AMD Inference Engine initialized", nameof(AMDInferenceEngine));
        }

        /// <summary>
        /// Runs the stored session on the stored input, so repeated calls feed the same tensor; the
        /// results are disposed when the using block exits.
        /// </summary>
        public void RunInference()
        {
            if (!_initialized || _session == null)
            {
                throw new InvalidOperationException("Engine not initialized");
            }

            using (var results = _session.Run(_inputs))
            {
                var outputTensor = results.First().AsTensor<float>();
                var output = outputTensor.ToArray();
                // Finds the position of the highest score in the first output only; for an output
                // of [0.1, 0.7, 0.2] this is 1.
                var maxIndex = Array.IndexOf(output, output.Max());
            }
        }

        /// <summary>
        /// Loads the image, scales it to 32x32 and writes 3072 floats, three per pixel, row by row.
        /// Each channel byte is divided by 255, so 0 maps to 0, 128 to about 0.502 and 255 to 1.
        /// </summary>
        private static float[] PreprocessImage(string imagePath)
        {
            using var image = new System.Drawing.Bitmap(imagePath);
            // Resize to 32x32 for CIFAR-100
            using var resized = new System.Drawing.Bitmap(image, new System.Drawing.Size(32, 32));

            // Convert to float array, R, G and B per pixel
            var data = new float[3 * 32 * 32];
            int index = 0;

            for (int y = 0; y < resized.Height; y++)
            {
                for (int x = 0; x < resized.Width; x++)
                {
                    var pixel = resized.GetPixel(x, y);
                    data[index++] = pixel.R / 255.0f;
                    data[index++] = pixel.G / 255.0f;
                    data[index++] = pixel.B / 255.0f;
                }
            }

            return data;
        }

        /// <summary>
        /// Fills the buffer with values in [0, 1), the same range as the scaled pixels; the Random
        /// is unseeded, so each run gets different data.
        /// </summary>
        private static float[] GenerateRandomInput(int size)
        {
            var random = new Random();
            var data = new float[size];
            for (int i = 0; i < size; i++)
            {
                data[i] = (float)random.NextDouble();
            }
            return data;
        }

        /// <summary>
        /// Repeat calls do nothing because of _disposed; the first call disposes the session and
        /// removes the DLL directory added during setup.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _session?.Dispose();

                if (_dllDirCookie != IntPtr.Zero)
                {
                    RemoveDllDirectory(_dllDirCookie);
                    _dllDirCookie = IntPtr.Zero;
                }

                _disposed = true;
            }
        }
    }
}
