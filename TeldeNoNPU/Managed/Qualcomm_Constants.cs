/*
 * Mirrors native QNN enums and structs so that tensor descriptions can be marshalled across
 * interop with byte-exact layouts. Every enum is backed by a 4-byte integer, matching the size of
 * a C enum field. Explicit field offsets pin each member, so the outer tensor holds a version tag
 * followed by the version 2 body.
 */
using System.Runtime.InteropServices;

namespace TeldeNoNPU.Managed
{
    // Qualcomm enums

    internal enum Qnn_TensorType_t: uint 
    {   
        QNN_TENSOR_TYPE_APP_WRITE,
        QNN_TENSOR_TYPE_APP_READ,
        QNN_TENSOR_TYPE_APP_READWRITE,
        QNN_TENSOR_TYPE_NATIVE,
        QNN_TENSOR_TYPE_STATIC,
        QNN_TENSOR_TYPE_NULL,
        QNN_TENSOR_TYPE_UNDEFINED = 0x7FFFFFFF
    }
    internal enum Qnn_QuantizationEncoding_t: uint
    {   
        /// <summary>
        /// Values are given explicitly, so listing the members out of numeric order does not change
        /// what is passed to native code.
        /// </summary>
        QNN_QUANTIZATION_ENCODING_UNDEFINED =  0x7FFFFFFF,
        QNN_QUANTIZATION_ENCODING_SCALE_OFFSET = 0,
        QNN_QUANTIZATION_ENCODING_BW_SCALE_OFFSET = 0x2,
        QNN_QUANTIZATION_ENCODING_AXIS_SCALE_OFFSET = 0x1,
        QNN_QUANTIZATION_ENCODING_BW_AXIS_SCALE_OFFSET = 0x3
    }
    internal enum Qnn_TensorDataFormat_t : uint
    {
        QNN_TENSOR_DATA_FORMAT_FLAT_BUFFER,
        QNN_TENSOR_DATA_FORMAT_DENSE,
        QNN_TENSOR_DATA_FORMAT_SPARSE,
        QNN_TENSOR_DATA_FORMAT_UNDEFINED = 0x7FFFFFFF
    }
    internal enum Qnn_TensorMemType_t : uint { QNN_TENSORMEMTYPE_RAW, QNN_TENSORMEMTYPE_MEMHANDLE, QNN_TENSORMEMTYPE_UNDEFINED = 0x7FFFFFFF }
    internal enum Qnn_Definition_t : uint
    {
        QNN_DEFINITION_IMPL_GENERATED = 0,
        QNN_DEFINITION_DEFINED = 1,
        QNN_DEFINITION_UNDEFINED = 0x7FFFFFFF
    }
    internal enum Qnn_TensorVersion_t : uint
    {
        QNN_TENSOR_VERSION_1 = 1,
        QNN_TENSOR_VERSION_2 = 2,
        QNN_TENSOR_VERSION_UNDEFINED = 0x7FFFFFFF
    }


    // Qualcomm structs

    [StructLayout(LayoutKind.Explicit)]
    internal struct Qnn_Tensor_t
    {
        [FieldOffset(0)] public Qnn_TensorVersion_t version;
        /// <summary>
        /// The version field takes 4 bytes, and 4 bytes of padding put the body at 8, so its
        /// pointer fields stay 8-byte aligned on 64-bit.
        /// </summary>
        [FieldOffset(8)] public Qnn_TensorV2_t v2;
    }
    /// <summary>
    /// The version 2 tensor as the QNN headers lay it out on 64-bit: the quantize parameters take
    /// 40 bytes (their encoding union is 32), the client buffer's union 16, 136 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 136)]
    internal struct Qnn_TensorV2_t
    {
        [FieldOffset(0)] public uint id;
        [FieldOffset(8)] public IntPtr name;
        [FieldOffset(16)] public Qnn_TensorType_t type;
        [FieldOffset(20)] public Qnn_TensorDataFormat_t dataFormat;
        [FieldOffset(24)] public uint dataType;
        /// <summary>
        /// The 40 bytes reserved here run from 32 to 72, where rank starts, though the managed
        /// struct only declares its first 16 bytes.
        /// </summary>
        [FieldOffset(32)] public Qnn_QuantizeParams_t quantizeParams;
        [FieldOffset(72)] public uint rank;
        [FieldOffset(80)] public IntPtr dimensions;
        [FieldOffset(88)] public Qnn_TensorMemType_t memType;
        /// <summary>
        /// The buffer union spans 96 to 112, so the size at 104 lies inside it.
        /// </summary>
        [FieldOffset(96)] public IntPtr clientBufData;
        [FieldOffset(104)] public uint clientBufDataSize;
        [FieldOffset(112)] public IntPtr isDynamicDimensions;
        [FieldOffset(120)] public uint sparseParamsType;
        /// <summary>
        /// The byte at 132, plus 3 bytes of padding, ends the struct at its declared 136 bytes.
        /// </summary>
        [FieldOffset(132)] public byte isProduced;
    }
    internal struct Qnn_Version_t { public uint Major, Minor, Patch; }
    [StructLayout(LayoutKind.Explicit)]
    internal struct Qnn_QuantizeParams_t
    {
        [FieldOffset(0)] public Qnn_Definition_t encodingDefinition;
        [FieldOffset(4)] public Qnn_QuantizationEncoding_t quantizationEncoding;
        /// <summary>
        /// The scale and offset fill bytes 8 to 16, right after the two 4-byte enum fields.
        /// </summary>
        [FieldOffset(8)] public Qnn_ScaleOffset_t scaleOffsetEncoding;
    }
    internal struct Qnn_ScaleOffset_t { public float scale; public int offset; }
    internal enum StatusCode : int { SUCCESS = 0, FAILURE = 1 }
}
