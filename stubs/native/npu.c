/* Stand-in for HPCDXTestsNPU.dll, the native NPU test library, which drives an NPU that isn't
 * here: the stress test runs DurationInSeconds with progress; SetNPUDependencyPath answers whether
 * the folder exists. UTF-16 JSON in and out. */
#include "standin.h"

#include <stdbool.h>
#include <stdio.h>
#include <sys/stat.h>

bool SetNPUDependencyPath(const wchar16 *dependencyPath)
{
    struct stat folder;
    return stat(standin_utf8(dependencyPath), &folder) == 0 && S_ISDIR(folder.st_mode);
}

const wchar16 *RunNonFusionNPUStressTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    double seconds = json_number(standin_utf8(jsonInput), "DurationInSeconds", 30);
    char text[512];
    if (standin_run(seconds, 0, 100, progress, cancel))
    {
        return standin_answer("{\"returnCode\":725995804,\"returnMessage\":\"The NPU stress test was cancelled.\","
                              "\"status\":\"Cancelled\",\"state\":\"Cancelled\",\"progress\":0}");
    }
    snprintf(text, sizeof text, "{\"returnCode\":227995902,\"returnMessage\":\"The NPU stress test ran %g s.\","
             "\"status\":\"Completed\",\"state\":\"Completed\",\"progress\":100}", seconds);
    return standin_answer(text);
}
