/* Stand-in for HPCDXTestsVideo.dll, the native video test library, which drives a GPU that isn't
 * here. The GPU stress test runs stressSeconds with progress and answers with what it was asked
 * (graphicsName, displayWindow); the video memory test writes and checks patterns over a buffer of
 * system memory standing in for the adapter's memory. UTF-16 JSON in and out. */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MEMORY_MB 64

const wchar16 *RunNonFusionGPUStressTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    double seconds = json_number(json, "stressSeconds", 10);
    int window = json_bool(json, "displayWindow", 0);
    char name[512], escaped[1024], text[2048];
    json_escape(json_string(json, "graphicsName", name, sizeof name, ""), escaped, sizeof escaped);
    if (standin_run(seconds, 0, 100, progress, cancel))
    {
        snprintf(text, sizeof text, "{\"returnCode\":755995800,\"returnMessage\":\"The GPU stress test was cancelled.\","
                 "\"state\":\"Cancelled\",\"progress\":0,\"gpuData\":{\"graphicsName\":\"%s\",\"displayWindow\":%s}}",
                 escaped, window ? "true" : "false");
        return standin_answer(text);
    }
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"returnMessage\":\"GPU stress ran %g s on '%s'%s.\",\"state\":\"Completed\","
             "\"progress\":100,\"gpuData\":{\"graphicsName\":\"%s\",\"displayWindow\":%s,\"stressSeconds\":%g}}",
             window ? 255995816 : 255995815, seconds, escaped, window ? " in a window" : "", escaped,
             window ? "true" : "false", seconds);
    return standin_answer(text);
}

const wchar16 *RunNonFusionVideoMemoryTest(progress_callback progress, const volatile uint8_t *cancel)
{
    static const uint32_t patterns[] = {0x00000000u, 0xFFFFFFFFu, 0x55555555u, 0xAAAAAAAAu};
    const size_t words = (size_t)MEMORY_MB * 1024 * 1024 / sizeof(uint32_t);
    uint32_t *memory = malloc(words * sizeof(uint32_t));
    long long errors = 0;
    int passes = (int)(sizeof patterns / sizeof patterns[0]) + 1;
    char text[2048];
    if (memory == NULL)
    {
        return standin_answer("{\"returnCode\":755995801,\"success\":false,\"message\":\"No memory to test.\",\"state\":\"ERROR\",\"progress\":0}");
    }
    for (int pass = 0; pass < passes; pass++)
    {
        if (standin_cancelled(cancel))
        {
            free(memory);
            snprintf(text, sizeof text, "{\"returnCode\":755995800,\"success\":false,\"message\":\"The video memory test was cancelled.\","
                     "\"state\":\"CANCELLED\",\"progress\":%d,\"logReturnMessage\":\"cancelled after %d of %d passes\"}",
                     pass * 100 / passes, pass, passes);
            return standin_answer(text);
        }
        /* The last pass writes each word's own address, so misplaced writes show up too. */
        for (size_t i = 0; i < words; i++)
        {
            memory[i] = pass < passes - 1 ? patterns[pass] : (uint32_t)i;
        }
        for (size_t i = 0; i < words; i++)
        {
            errors += memory[i] != (pass < passes - 1 ? patterns[pass] : (uint32_t)i);
        }
        if (progress != NULL)
        {
            progress((pass + 1) * 100 / passes);
        }
    }
    free(memory);
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"success\":%s,\"message\":\"Video memory test: %lld errors in %d MB.\","
             "\"state\":\"%s\",\"progress\":100,\"logReturnMessage\":\"%d patterns and an address pass over %d MB\","
             "\"videoData\":{\"adapterName\":\"Stand-in video adapter (system memory)\",\"duid\":\"STANDIN\\\\VIDEO\\\\0\","
             "\"memoryTestedMB\":%d,\"errors\":%lld}}",
             errors ? 755995802 : 255995820, errors ? "false" : "true", errors, MEMORY_MB, errors ? "ERROR" : "COMPLETE",
             passes - 1, MEMORY_MB, MEMORY_MB, errors);
    return standin_answer(text);
}
