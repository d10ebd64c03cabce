/* Stand-in for QnnHtpx64.dll, the QNN backend of the NPU, which isn't here. It answers
 * QnnInterface_getProviders with one provider whose functions create a backend, a context and
 * graphs of tensors, and execute a graph on the CPU: the graph averages each channel (the last
 * dimension) of its quantized input and multiplies the averages by its static weight matrix into
 * its float output. */
#include "qnn_standin.h"

#include <stdlib.h>
#include <string.h>

#define MAGIC_BACKEND 0x42434b44u
#define MAGIC_CONTEXT 0x43545854u
#define MAGIC_GRAPH 0x47525048u

typedef struct
{
    uint32_t magic;
} backend;

typedef struct
{
    uint32_t magic;
    backend *owner;
} context;

typedef struct
{
    uint32_t magic;
    int finalized;
    uint32_t nextId;
    Qnn_TensorV2_t input, weights, output;
    int haveInput, haveWeights, haveOutput;
} graph;

static uint64_t elements(const Qnn_TensorV2_t *tensor)
{
    uint64_t count = 1;
    for (uint32_t i = 0; i < tensor->rank; i++)
    {
        count *= tensor->dimensions[i];
    }
    return count;
}

static Qnn_ErrorHandle_t backend_create(void *log, const void **config, Qnn_Handle_t *handle)
{
    backend *created = malloc(sizeof *created);
    (void)log, (void)config;
    if (handle == NULL || created == NULL)
    {
        free(created);
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    created->magic = MAGIC_BACKEND;
    *handle = created;
    return QNN_SUCCESS;
}

static Qnn_ErrorHandle_t backend_free(Qnn_Handle_t handle)
{
    backend *freed = handle;
    if (freed == NULL || freed->magic != MAGIC_BACKEND)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    freed->magic = 0;
    free(freed);
    return QNN_SUCCESS;
}

static Qnn_ErrorHandle_t context_create(Qnn_Handle_t owner, Qnn_Handle_t device, const void **config, Qnn_Handle_t *handle)
{
    context *created;
    (void)device, (void)config;
    if (owner == NULL || ((backend *)owner)->magic != MAGIC_BACKEND || handle == NULL)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    if ((created = malloc(sizeof *created)) == NULL)
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    created->magic = MAGIC_CONTEXT;
    created->owner = owner;
    *handle = created;
    return QNN_SUCCESS;
}

static Qnn_ErrorHandle_t context_free(Qnn_Handle_t handle, Qnn_Handle_t profile)
{
    context *freed = handle;
    (void)profile;
    if (freed == NULL || freed->magic != MAGIC_CONTEXT)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    freed->magic = 0;
    free(freed);
    return QNN_SUCCESS;
}

/* The graphs live as long as the process, as the model's graph information points at them. */
static Qnn_ErrorHandle_t graph_create(Qnn_Handle_t owner, const char *name, const void **config, Qnn_Handle_t *handle)
{
    graph *created;
    (void)name, (void)config;
    if (owner == NULL || ((context *)owner)->magic != MAGIC_CONTEXT || handle == NULL)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    if ((created = calloc(1, sizeof *created)) == NULL)
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    created->magic = MAGIC_GRAPH;
    *handle = created;
    return QNN_SUCCESS;
}

/* Keeps the tensor's description (the static weights' data too, which the model keeps alive). */
static Qnn_ErrorHandle_t tensor_create_graph_tensor(Qnn_Handle_t handle, Qnn_Tensor_t *tensor)
{
    graph *owner = handle;
    if (owner == NULL || owner->magic != MAGIC_GRAPH || tensor == NULL || owner->finalized)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    tensor->v2.id = ++owner->nextId;
    switch (tensor->v2.type)
    {
    case QNN_TENSOR_TYPE_APP_WRITE:
        owner->input = tensor->v2, owner->haveInput = 1;
        break;
    case QNN_TENSOR_TYPE_STATIC:
        owner->weights = tensor->v2, owner->haveWeights = 1;
        break;
    case QNN_TENSOR_TYPE_APP_READ:
        owner->output = tensor->v2, owner->haveOutput = 1;
        break;
    default:
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    return QNN_SUCCESS;
}

/* The graph must have its input, weights (channels x outputs) and output. */
static Qnn_ErrorHandle_t graph_finalize(Qnn_Handle_t handle, Qnn_Handle_t profile, Qnn_Handle_t signal)
{
    graph *owner = handle;
    (void)profile, (void)signal;
    if (owner == NULL || owner->magic != MAGIC_GRAPH)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    if (!owner->haveInput || !owner->haveWeights || !owner->haveOutput || owner->input.rank == 0 ||
        owner->input.dataType != QNN_DATATYPE_UFIXED_POINT_8 || owner->output.dataType != QNN_DATATYPE_FLOAT_32 ||
        elements(&owner->weights) != owner->input.dimensions[owner->input.rank - 1] * elements(&owner->output))
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    owner->finalized = 1;
    return QNN_SUCCESS;
}

static Qnn_ErrorHandle_t graph_execute(Qnn_Handle_t handle, const Qnn_Tensor_t *inputs, uint32_t numInputs, Qnn_Tensor_t *outputs,
                                       uint32_t numOutputs, Qnn_Handle_t profile, Qnn_Handle_t signal)
{
    graph *owner = handle;
    (void)profile, (void)signal;
    if (owner == NULL || owner->magic != MAGIC_GRAPH)
    {
        return QNN_ERROR_INVALID_HANDLE;
    }
    if (!owner->finalized)
    {
        return QNN_GRAPH_ERROR_NOT_FINALIZED;
    }
    uint64_t count = elements(&owner->input), outCount = elements(&owner->output);
    uint32_t channels = owner->input.dimensions[owner->input.rank - 1];
    if (numInputs != 1 || numOutputs != 1 || inputs[0].v2.clientBuf.data == NULL || inputs[0].v2.clientBuf.dataSize < count ||
        outputs[0].v2.clientBuf.data == NULL || outputs[0].v2.clientBuf.dataSize < outCount * sizeof(float))
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    const Qnn_ScaleOffset_t quant = inputs[0].v2.quantizeParams.scaleOffsetEncoding;
    const uint8_t *in = inputs[0].v2.clientBuf.data;
    const float *weights = owner->weights.clientBuf.data;
    float *out = outputs[0].v2.clientBuf.data;
    double *means = calloc(channels, sizeof(double));
    if (means == NULL)
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    for (uint64_t i = 0; i < count; i++)
    {
        means[i % channels] += ((double)in[i] + quant.offset) * quant.scale;
    }
    for (uint64_t k = 0; k < outCount; k++)
    {
        double sum = 0;
        for (uint32_t c = 0; c < channels; c++)
        {
            sum += means[c] / (double)(count / channels) * weights[c * outCount + k];
        }
        out[k] = (float)sum;
    }
    free(means);
    outputs[0].v2.isProduced = 1;
    return QNN_SUCCESS;
}

static QnnInterface_t provider;
static const QnnInterface_t *providers[] = {&provider};

Qnn_ErrorHandle_t QnnInterface_getProviders(const QnnInterface_t ***providerList, uint32_t *numProviders)
{
    if (providerList == NULL || numProviders == NULL)
    {
        return QNN_ERROR_INVALID_ARGUMENT;
    }
    provider.backendId = 6;
    provider.providerName = "HTP stand-in";
    provider.coreApiVersion = (Qnn_Version_t){2, 0, 0};
    provider.backendApiVersion = (Qnn_Version_t){5, 0, 0};
    provider.table.functions[FN_BACKEND_CREATE] = (void *)backend_create;
    provider.table.functions[FN_BACKEND_FREE] = (void *)backend_free;
    provider.table.functions[FN_CONTEXT_CREATE] = (void *)context_create;
    provider.table.functions[FN_CONTEXT_FREE] = (void *)context_free;
    provider.table.functions[FN_GRAPH_CREATE] = (void *)graph_create;
    provider.table.functions[FN_GRAPH_FINALIZE] = (void *)graph_finalize;
    provider.table.functions[FN_GRAPH_EXECUTE] = (void *)graph_execute;
    provider.table.functions[FN_TENSOR_CREATE_GRAPH_TENSOR] = (void *)tensor_create_graph_tensor;
    *providerList = providers;
    *numProviders = 1;
    return QNN_SUCCESS;
}
