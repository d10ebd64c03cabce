/* Stand-in for HPCDXTestsStorage.dll, the native storage test library, which drives a disk's own
 * self-test. The drive self-test runs a short (2 s) or extended (6 s) test with progress and
 * answers, as storageData, the contents of the JSON file named by CDX_STORAGE_FILE (a drive's
 * SMART attributes or NVMe data) when set, else none. UTF-16 JSON in and out. */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The storage file's contents, or NULL when unset or unreadable. */
static char *storage_file(void)
{
    const char *path = getenv("CDX_STORAGE_FILE");
    FILE *file = path != NULL && *path ? fopen(path, "rb") : NULL;
    char *text;
    long size;
    if (file == NULL)
    {
        return NULL;
    }
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    text = malloc((size_t)size + 1);
    if (text != NULL)
    {
        text[fread(text, 1, (size_t)size, file)] = 0;
    }
    fclose(file);
    return text;
}

const wchar16 *RunNonFusionDSTTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    char drive[512], escaped[1024], head[2048];
    int extended = (int)json_number(json, "dstType", 1) == 2;
    char *data, *text;
    size_t size;
    json_escape(json_string(json, "driveHandle", drive, sizeof drive, ""), escaped, sizeof escaped);
    if (drive[0] == 0)
    {
        return standin_answer("{\"returnCode\":736995801,\"returnMessage\":\"No drive given.\",\"state\":\"Failed\",\"progress\":0}");
    }
    if (standin_run(extended ? 6.0 : 2.0, 0, 100, progress, cancel))
    {
        snprintf(head, sizeof head, "{\"returnCode\":736995800,\"returnMessage\":\"The self-test of %s was cancelled.\",\"state\":\"Cancelled\",\"progress\":0}", escaped);
        return standin_answer(head);
    }
    snprintf(head, sizeof head, "{\"returnCode\":236995701,\"returnMessage\":\"The %s self-test of %s passed.\",\"state\":\"Completed\",\"progress\":100",
             extended ? "extended" : "short", escaped);
    data = storage_file();
    size = strlen(head) + (data != NULL ? strlen(data) : 0) + 32;
    text = malloc(size);
    if (text == NULL)
    {
        free(data);
        return standin_answer("{\"returnCode\":736995802,\"returnMessage\":\"Out of memory.\",\"state\":\"Failed\",\"progress\":100}");
    }
    snprintf(text, size, "%s%s%s}", head, data != NULL ? ",\"storageData\":" : "", data != NULL ? data : "");
    const wchar16 *answer = standin_answer(text);
    free(text);
    free(data);
    return answer;
}

/* The sample drive test: answers whether the drive handle names a drive. */
const wchar16 *RunNativeDRVTest(const wchar16 *driveHandle)
{
    char escaped[1024], text[2048];
    const char *drive = standin_utf8(driveHandle);
    snprintf(text, sizeof text, "{\"drive\":\"%s\",\"result\":\"%s\"}", json_escape(drive, escaped, sizeof escaped),
             drive[0] ? "passed" : "no drive");
    return standin_answer(text);
}
