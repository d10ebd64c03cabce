/* The parts of the QNN C API that the QNN backend and model stand-ins share, laid out as the QNN
 * headers lay them out on 64-bit. */
#ifndef QNN_STANDIN_H
#define QNN_STANDIN_H

#include <stdint.h>

typedef uint64_t Qnn_ErrorHandle_t;
typedef void *Qnn_Handle_t;

#define QNN_SUCCESS 0
#define QNN_ERROR_INVALID_ARGUMENT 1002
#define QNN_ERROR_INVALID_HANDLE 1004
#define QNN_GRAPH_ERROR_NOT_FINALIZED 6007

#define QNN_TENSOR_TYPE_APP_WRITE 0
#define QNN_TENSOR_TYPE_APP_READ 1
#define QNN_TENSOR_TYPE_STATIC 4
#define QNN_DATATYPE_FLOAT_32 0x0232
#define QNN_DATATYPE_UFIXED_POINT_8 0x0408
#define QNN_DEFINITION_DEFINED 1
#define QNN_QUANTIZATION_ENCODING_SCALE_OFFSET 0
#define QNN_TENSORMEMTYPE_RAW 0

typedef struct
{
    uint32_t major, minor, patch;
} Qnn_Version_t;

typedef struct
{
    float scale;
    int32_t offset;
} Qnn_ScaleOffset_t;

typedef struct
{
    uint32_t encodingDefinition;
    uint32_t quantizationEncoding;
    union
    {
        Qnn_ScaleOffset_t scaleOffsetEncoding;
        uint8_t largestEncoding[32];
        void *alignment;
    };
} Qnn_QuantizeParams_t;

typedef struct
{
    uint32_t id;
    const char *name;
    uint32_t type;
    uint32_t dataFormat;
    uint32_t dataType;
    Qnn_QuantizeParams_t quantizeParams;
    uint32_t rank;
    uint32_t *dimensions;
    uint32_t memType;
    struct
    {
        void *data;
        uint32_t dataSize;
    } clientBuf;
    uint8_t *isDynamicDimensions;
    struct
    {
        uint32_t type;
        uint32_t numSpecifiedElements, numSparseDimensions;
    } sparseParams;
    uint8_t isProduced;
} Qnn_TensorV2_t;

typedef struct
{
    uint32_t version;
    Qnn_TensorV2_t v2;
} Qnn_Tensor_t;

/* The interface's function table: 48 entries in the headers' order; the stand-ins fill these. */
enum
{
    FN_BACKEND_CREATE = 1,
    FN_BACKEND_FREE = 8,
    FN_CONTEXT_CREATE = 9,
    FN_CONTEXT_FREE = 14,
    FN_GRAPH_CREATE = 15,
    FN_GRAPH_FINALIZE = 19,
    FN_GRAPH_EXECUTE = 21,
    FN_TENSOR_CREATE_GRAPH_TENSOR = 24,
    FN_COUNT = 48
};

typedef struct
{
    void *functions[FN_COUNT];
} QnnInterfaceTable;

typedef struct
{
    uint32_t backendId;
    const char *providerName;
    Qnn_Version_t coreApiVersion;
    Qnn_Version_t backendApiVersion;
    QnnInterfaceTable table;
} QnnInterface_t;

typedef Qnn_ErrorHandle_t (*GraphCreateFn)(Qnn_Handle_t context, const char *name, const void **config, Qnn_Handle_t *graph);
typedef Qnn_ErrorHandle_t (*TensorCreateGraphTensorFn)(Qnn_Handle_t graph, Qnn_Tensor_t *tensor);

typedef struct
{
    Qnn_Handle_t graph;
    char *graphName;
    Qnn_Tensor_t *inputTensors;
    uint32_t numInputTensors;
    Qnn_Tensor_t *outputTensors;
    uint32_t numOutputTensors;
} GraphInfo_t;

_Static_assert(sizeof(Qnn_QuantizeParams_t) == 40, "QNN quantize parameters are 40 bytes");
_Static_assert(sizeof(Qnn_Tensor_t) == 144, "a QNN tensor is 144 bytes");

#endif
