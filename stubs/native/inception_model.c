/* Stand-in for Inception_v3_quantizedx64.dll, the compiled QNN model, whose graph the NPU backend
 * runs. It composes one graph through the backend's interface: a quantized 1x299x299x3 image in
 * (scale 1/255, offset 0), a static 3x1001 weight matrix, and 1001 float class scores out. */
#include "qnn_standin.h"

#include <math.h>
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>

#define CLASSES 1001

static uint32_t input_dims[4] = {1, 299, 299, 3};
static uint32_t weight_dims[2] = {3, CLASSES};
static uint32_t output_dims[2] = {1, CLASSES};
static float weights[3 * CLASSES];

static Qnn_Tensor_t tensor(const char *name, uint32_t type, uint32_t dataType, uint32_t rank, uint32_t *dims)
{
    Qnn_Tensor_t made;
    memset(&made, 0, sizeof made);
    made.version = 2;
    made.v2.name = name;
    made.v2.type = type;
    made.v2.dataType = dataType;
    made.v2.quantizeParams.encodingDefinition = 0x7FFFFFFF;
    made.v2.quantizeParams.quantizationEncoding = 0x7FFFFFFF;
    made.v2.rank = rank;
    made.v2.dimensions = dims;
    made.v2.memType = QNN_TENSORMEMTYPE_RAW;
    return made;
}

int QnnModel_composeGraphs(Qnn_Handle_t backend, QnnInterfaceTable interface, Qnn_Handle_t context, const void **graphsConfigInfo,
                           uint32_t numGraphsConfigInfo, GraphInfo_t ***graphsInfo, uint32_t *numGraphsInfo, bool debug,
                           void *logCallback, int maxLogLevel)
{
    GraphCreateFn graphCreate = (GraphCreateFn)interface.functions[FN_GRAPH_CREATE];
    TensorCreateGraphTensorFn createTensor = (TensorCreateGraphTensorFn)interface.functions[FN_TENSOR_CREATE_GRAPH_TENSOR];
    GraphInfo_t *info = calloc(1, sizeof *info);
    GraphInfo_t **list = malloc(sizeof *list);
    Qnn_Handle_t graph;
    (void)backend, (void)graphsConfigInfo, (void)numGraphsConfigInfo, (void)debug, (void)logCallback, (void)maxLogLevel;
    if (graphCreate == NULL || createTensor == NULL || info == NULL || list == NULL || graphsInfo == NULL || numGraphsInfo == NULL ||
        graphCreate(context, "Inception_v3_quantized", NULL, &graph) != QNN_SUCCESS)
    {
        free(info);
        free(list);
        return 1;
    }
    for (int c = 0; c < 3; c++)
    {
        for (int k = 0; k < CLASSES; k++)
        {
            weights[c * CLASSES + k] = (float)cos((k + 1) * (c + 1) * 0.01);
        }
    }
    info->graph = graph;
    info->graphName = "Inception_v3_quantized";
    info->inputTensors = calloc(1, sizeof(Qnn_Tensor_t));
    info->outputTensors = calloc(1, sizeof(Qnn_Tensor_t));
    if (info->inputTensors == NULL || info->outputTensors == NULL)
    {
        return 1;
    }
    Qnn_Tensor_t input = tensor("input", QNN_TENSOR_TYPE_APP_WRITE, QNN_DATATYPE_UFIXED_POINT_8, 4, input_dims);
    input.v2.quantizeParams.encodingDefinition = QNN_DEFINITION_DEFINED;
    input.v2.quantizeParams.quantizationEncoding = QNN_QUANTIZATION_ENCODING_SCALE_OFFSET;
    input.v2.quantizeParams.scaleOffsetEncoding = (Qnn_ScaleOffset_t){1.0f / 255.0f, 0};
    Qnn_Tensor_t weight = tensor("weights", QNN_TENSOR_TYPE_STATIC, QNN_DATATYPE_FLOAT_32, 2, weight_dims);
    weight.v2.clientBuf.data = weights;
    weight.v2.clientBuf.dataSize = sizeof weights;
    Qnn_Tensor_t output = tensor("scores", QNN_TENSOR_TYPE_APP_READ, QNN_DATATYPE_FLOAT_32, 2, output_dims);
    if (createTensor(graph, &input) != QNN_SUCCESS || createTensor(graph, &weight) != QNN_SUCCESS || createTensor(graph, &output) != QNN_SUCCESS)
    {
        return 1;
    }
    info->inputTensors[0] = input;
    info->numInputTensors = 1;
    info->outputTensors[0] = output;
    info->numOutputTensors = 1;
    list[0] = info;
    *graphsInfo = list;
    *numGraphsInfo = 1;
    return 0;
}

int QnnModel_freeGraphsInfo(GraphInfo_t ***graphsInfo, uint32_t numGraphsInfo)
{
    if (graphsInfo == NULL || *graphsInfo == NULL)
    {
        return 1;
    }
    for (uint32_t i = 0; i < numGraphsInfo; i++)
    {
        free((*graphsInfo)[i]->inputTensors);
        free((*graphsInfo)[i]->outputTensors);
        free((*graphsInfo)[i]);
    }
    free(*graphsInfo);
    *graphsInfo = NULL;
    return 0;
}
