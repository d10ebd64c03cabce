/*
 * Loads a QNN backend library and a compiled model library and drives them through raw function
 * pointers. Initialize must run first. It copies the backend's interface table, creates a backend
 * and a context, has the model library compose its graphs, finalizes them, and gives the first
 * graph its own input and output tensor copies with zeroed buffers. RunInference refills those
 * inputs with random values and executes the first graph; nothing in this class reads the outputs.
 * Dispose releases everything in reverse order of creation, and a second call does nothing.
 */
using IXVEVO.Vision.Utils.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TeldeNoNPU.Managed
{
    /// <summary>
    /// Runs a compiled QNN model on the NPU through the QNN C API: the backend library gives its
    /// interface (QnnInterface_getProviders), the model library composes its graphs into a context
    /// of that backend (QnnModel_composeGraphs), and each inference fills the first graph's inputs
    /// and executes it.
    /// </summary>
    internal sealed unsafe class QNNInferenceEngine : IDisposable
    {
        /// <summary>
        /// The QNN interface's function table, in the order of the QNN headers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QnnInterfaceTable
        {
            /// <summary>
            /// Each slot holds one function pointer as a 64-bit value. Function reads a slot by
            /// index, and each caller casts it to that function's signature.
            /// </summary>
            public fixed long Functions[48];
        }

        /// <summary>
        /// Mirrors the model library's per-graph record. Its tensor arrays belong to the model
        /// library and are released by QnnModel_freeGraphsInfo in Dispose.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GraphInfo_t
        {
            public IntPtr graph;
            public IntPtr graphName;
            public Qnn_Tensor_t* inputTensors;
            public uint numInputTensors;
            public Qnn_Tensor_t* outputTensors;
            public uint numOutputTensors;
        }

        /// <summary>
        /// Slot positions in Functions for the calls used here.
        /// </summary>
        private const int BACKEND_CREATE = 1, BACKEND_FREE = 8, CONTEXT_CREATE = 9, CONTEXT_FREE = 14;
        private const int GRAPH_FINALIZE = 19, GRAPH_EXECUTE = 21;
        // The QnnInterface_t header before its function table: backend id, provider name, API version.
        private const int INTERFACE_TABLE_OFFSET = 40;
        /// <summary>
        /// Fill writes floats only for this exact type. Every other type takes the integer path.
        /// </summary>
        private const uint QNN_DATATYPE_FLOAT_32 = 0x0232;

        private readonly ILogger _logger;
        /// <summary>
        /// One generator serves every run, so each RunInference gets new values.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Each handle stays zero until created, and Dispose skips zero handles. An Initialize that
        /// throws partway can therefore still be disposed.
        /// </summary>
        private IntPtr _backendLibrary, _modelLibrary, _backend, _context;
        private QnnInterfaceTable _interface;
        private GraphInfo_t** _graphs;
        private uint _graphCount;
        /// <summary>
        /// Engine-owned copies of the first graph's tensors. A null _inputs tells RunInference that
        /// Initialize never finished.
        /// </summary>
        private Qnn_Tensor_t* _inputs, _outputs;
        private uint _inputCount, _outputCount;
        private bool _disposed;

        public QNNInferenceEngine(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The backend library is loaded first because its interface table is handed to the model
        /// library's composeGraphs. Each handle is stored right after it is created, so Dispose
        /// frees whatever exists if a later step throws.
        /// </summary>
        public void Initialize(string dataDir, string modelFile, string backendFile)
        {
            _backendLibrary = NativeLibrary.Load(Path.Combine(dataDir, backendFile));
            _modelLibrary = NativeLibrary.Load(Path.Combine(dataDir, modelFile));

            // providers receives a pointer to an array of interface-record pointers, and the
            // result is a QNN error code that Check tests.
            var getProviders = (delegate* unmanaged<IntPtr*, uint*, ulong>)NativeLibrary.GetExport(_backendLibrary, "QnnInterface_getProviders");
            IntPtr providers;
            uint providerCount;
            Check(getProviders(&providers, &providerCount), "QnnInterface_getProviders");
            if (providerCount == 0)
            {
                throw new InvalidOperationException("The QNN backend offers no interface provider.");
            }
            // Only the first provider is used, even when the backend offers several.
            byte* provider = (byte*)((IntPtr*)providers)[0];
            // Within the provider record, the name pointer sits at offset 8, the core API version
            // at 16 and the function table at INTERFACE_TABLE_OFFSET.
            Qnn_Version_t core = *(Qnn_Version_t*)(provider + 16);
            // The whole table is copied by value, so later calls never re-read the provider
            // record.
            _interface = *(QnnInterfaceTable*)(provider + INTERFACE_TABLE_OFFSET);
            _logger?.Normal(0, $"QNN provider {Marshal.PtrToStringUTF8(*(IntPtr*)(provider + 8))}, core API {core.Major}.{core.Minor}.{core.Patch}", nameof(QNNInferenceEngine));

            IntPtr backend, context;
            Check(((delegate* unmanaged<IntPtr, IntPtr, IntPtr*, ulong>)Function(BACKEND_CREATE))(IntPtr.Zero, IntPtr.Zero, &backend), "backendCreate");
            _backend = backend;
            Check(((delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr*, ulong>)Function(CONTEXT_CREATE))(_backend, IntPtr.Zero, IntPtr.Zero, &context), "contextCreate");
            _context = context;

            var composeGraphs = (delegate* unmanaged<IntPtr, QnnInterfaceTable, IntPtr, IntPtr, uint, GraphInfo_t***, uint*, byte, IntPtr, int, int>)
                NativeLibrary.GetExport(_modelLibrary, "QnnModel_composeGraphs");
            GraphInfo_t** graphs;
            uint graphCount;
            // A model error other than 0 means failure. graphs receives an array of pointers to
            // graph records owned by the model library.
            int modelError = composeGraphs(_backend, _interface, _context, IntPtr.Zero, 0, &graphs, &graphCount, 0, IntPtr.Zero, 1);
            // Zero graphs also counts as failure, because RunInference always uses graph 0.
            if (modelError != 0 || graphCount == 0)
            {
                throw new InvalidOperationException($"QnnModel_composeGraphs failed with model error {modelError}, {graphCount} graph(s).");
            }
            _graphs = graphs;
            _graphCount = graphCount;
            // Every composed graph is finalized, even though only the first one is executed.
            for (uint i = 0; i < _graphCount; i++)
            {
                Check(((delegate* unmanaged<IntPtr, IntPtr, IntPtr, ulong>)Function(GRAPH_FINALIZE))(_graphs[i]->graph, IntPtr.Zero, IntPtr.Zero), "graphFinalize");
            }

            GraphInfo_t* graph = _graphs[0];
            // Copies keep the model library's tensor records unchanged while the engine attaches
            // its own buffers.
            _inputs = CopyWithBuffers(graph->inputTensors, graph->numInputTensors);
            _inputCount = graph->numInputTensors;
            _outputs = CopyWithBuffers(graph->outputTensors, graph->numOutputTensors);
            _outputCount = graph->numOutputTensors;
            _logger?.Normal(0, $"QNN graph {Marshal.PtrToStringUTF8(graph->graphName)}: {_inputCount} input(s), {_outputCount} output(s)", nameof(QNNInferenceEngine));
        }

        /// <summary>
        /// Fills every input with new values in [0, 1), quantized where the tensor says so, and
        /// executes the first graph.
        /// </summary>
        public void RunInference()
        {
            if (_inputs == null)
            {
                throw new InvalidOperationException("Engine not initialized");
            }
            // Every input gets new random values on every call.
            for (uint i = 0; i < _inputCount; i++)
            {
                Fill(ref _inputs[i].v2);
            }
            // The copied output tensors are passed in, so the backend writes the results into the
            // engine's own output buffers.
            Check(((delegate* unmanaged<IntPtr, Qnn_Tensor_t*, uint, Qnn_Tensor_t*, uint, IntPtr, IntPtr, ulong>)Function(GRAPH_EXECUTE))(
                _graphs[0]->graph, _inputs, _inputCount, _outputs, _outputCount, IntPtr.Zero, IntPtr.Zero), "graphExecute");
        }

        private IntPtr Function(int index)
        {
            // A zero slot throws NotSupportedException instead of calling through a null pointer.
            IntPtr function = (IntPtr)_interface.Functions[index];
            if (function == IntPtr.Zero)
            {
                throw new NotSupportedException($"The QNN backend lacks interface function {index}.");
            }
            return function;
        }

        /// <summary>
        /// A code whose low 16 bits are zero counts as success, whatever the upper bits hold.
        /// </summary>
        private static void Check(ulong error, string step)
        {
            // The error code is in the low 16 bits.
            if ((error & 0xFFFF) != 0)
            {
                throw new InvalidOperationException($"QNN {step} failed with error {error & 0xFFFF}.");
            }
        }

        /// <summary>
        /// Element size in bytes: the low byte of a QNN data type is its bit count in hexadecimal
        /// digits read as decimal (0x08, 0x16, 0x32, 0x64).
        /// </summary>
        private static int ElementSize(uint dataType)
        {
            // For 0x0232, the low byte 0x32 prints as "32", and 32 / 8 gives 4 bytes. A low byte
            // of 0x08 prints as "8" and gives 1 byte.
            return int.Parse((dataType & 0xFF).ToString("X")) / 8;
        }

        private static Qnn_Tensor_t* CopyWithBuffers(Qnn_Tensor_t* tensors, uint count)
        {
            var copy = (Qnn_Tensor_t*)NativeMemory.AllocZeroed(count, (nuint)sizeof(Qnn_Tensor_t));
            for (uint i = 0; i < count; i++)
            {
                // A struct copy, so the dimensions and other pointers still point into the model
                // library's record; only the client buffer is replaced.
                copy[i] = tensors[i];
                ref Qnn_TensorV2_t tensor = ref copy[i].v2;
                long elements = 1;
                for (int d = 0; d < tensor.rank; d++)
                {
                    // For example, a rank-4 tensor of 1×3×224×224 has 150528 elements, and as
                    // 0x0232 data it needs 602112 bytes.
                    elements *= ((uint*)tensor.dimensions)[d];
                }
                uint size = (uint)(elements * ElementSize(tensor.dataType));
                // RAW memory type makes the backend use the clientBufData and clientBufDataSize
                // set here.
                tensor.memType = Qnn_TensorMemType_t.QNN_TENSORMEMTYPE_RAW;
                tensor.clientBufData = (IntPtr)NativeMemory.AllocZeroed(size);
                tensor.clientBufDataSize = size;
            }
            return copy;
        }

        /// <summary>
        /// A quantized value q stands for (q + offset) * scale.
        /// </summary>
        private void Fill(ref Qnn_TensorV2_t tensor)
        {
            int size = ElementSize(tensor.dataType);
            // The count comes from the buffer size, so 602112 bytes of 4-byte elements give 150528
            // values.
            long count = tensor.clientBufDataSize / size;
            // Values are quantized only when the tensor defines scale-offset encoding. Otherwise
            // integer tensors take the plain truncated value.
            bool quantized = tensor.quantizeParams.encodingDefinition == Qnn_Definition_t.QNN_DEFINITION_DEFINED
                && tensor.quantizeParams.quantizationEncoding == Qnn_QuantizationEncoding_t.QNN_QUANTIZATION_ENCODING_SCALE_OFFSET;
            Qnn_ScaleOffset_t scaleOffset = tensor.quantizeParams.scaleOffsetEncoding;
            // Types whose high byte is 0x03 are treated as signed.
            bool signed = (tensor.dataType >> 8) == 0x03;
            // One unsigned byte allows [0, 255], one signed byte [-128, 127], and two unsigned
            // bytes [0, 65535].
            long max = signed ? (1L << (size * 8 - 1)) - 1 : (1L << (size * 8)) - 1, min = signed ? -max - 1 : 0;
            byte* data = (byte*)tensor.clientBufData;
            for (long i = 0; i < count; i++)
            {
                float value = _random.NextSingle();
                if (tensor.dataType == QNN_DATATYPE_FLOAT_32)
                {
                    ((float*)data)[i] = value;
                    continue;
                }
                // With scale 1/256 and offset 0, a value of 0.5 gives q = 128. Without
                // quantization, truncating a value in [0, 1) always gives 0.
                long q = quantized ? (long)MathF.Round(value / scaleOffset.scale) - scaleOffset.offset : (long)value;
                // Clamping keeps q in the element's range before the narrowing casts below.
                q = Math.Clamp(q, min, max);
                switch (size)
                {
                    // A negative q cast to an unsigned type keeps its two's-complement bits, so
                    // signed elements are stored correctly.
                    case 1: data[i] = (byte)q; break;
                    case 2: ((ushort*)data)[i] = (ushort)q; break;
                    case 4: ((uint*)data)[i] = (uint)q; break;
                    // Elements wider than 4 bytes, other than the float case above, throw
                    // NotSupportedException.
                    default: throw new NotSupportedException($"QNN data type 0x{tensor.dataType:X4} can't be filled.");
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set before any release, so a repeated call returns at once.
            _disposed = true;
            // The client buffers are the engine's own native memory and are freed first.
            FreeBuffers(_outputs, _outputCount);
            FreeBuffers(_inputs, _inputCount);
            if (_graphs != null)
            {
                GraphInfo_t** graphs = _graphs;
                // The free function comes from the model library, so this must run before that
                // library is unloaded. It receives the address of a local copy of the graph
                // pointer.
                var freeGraphsInfo = (delegate* unmanaged<GraphInfo_t***, uint, int>)NativeLibrary.GetExport(_modelLibrary, "QnnModel_freeGraphsInfo");
                freeGraphsInfo(&graphs, _graphCount);
            }
            // The context is freed before the backend it was created on.
            if (_context != IntPtr.Zero)
            {
                ((delegate* unmanaged<IntPtr, IntPtr, ulong>)Function(CONTEXT_FREE))(_context, IntPtr.Zero);
            }
            if (_backend != IntPtr.Zero)
            {
                ((delegate* unmanaged<IntPtr, ulong>)Function(BACKEND_FREE))(_backend);
            }
            // The libraries are unloaded last, because every function pointer called above points
            // into them.
            if (_modelLibrary != IntPtr.Zero)
            {
                NativeLibrary.Free(_modelLibrary);
            }
            if (_backendLibrary != IntPtr.Zero)
            {
                NativeLibrary.Free(_backendLibrary);
            }
        }

        private static void FreeBuffers(Qnn_Tensor_t* tensors, uint count)
        {
            // Null when Initialize never reached the tensor copies.
            if (tensors == null)
            {
                return;
            }
            for (uint i = 0; i < count; i++)
            {
                NativeMemory.Free((void*)tensors[i].v2.clientBufData);
            }
            NativeMemory.Free(tensors);
        }
    }
}
