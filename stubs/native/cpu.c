/* Stand-in for HPCDXTestsCPU.dll, the native CPU test library: it loads coreCount threads (all
 * cores when 0) with computations whose results are known and checks each, for stressSeconds;
 * the speed test measures each thread's rate over a short run. UTF-16 JSON in and out. */
#include "standin.h"

#include <math.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdio.h>
#include <unistd.h>

#define MAX_THREADS 256

typedef struct
{
    int extended;
    int iterations;
    double tolerance;
    atomic_int stop;
    atomic_int failed;
    atomic_llong operations[MAX_THREADS];
} load;

typedef struct
{
    load *shared;
    int index;
} worker;

/* Sum of 1..n, checked against n(n+1)/2. */
static int integer_check(long long n)
{
    volatile long long sum = 0;
    for (long long i = 1; i <= n; i++)
    {
        sum += i;
    }
    return sum == n * (n + 1) / 2;
}

/* e as the sum of 1/k!, checked against M_E within the tolerance. */
static int float_check(double tolerance)
{
    volatile double sum = 0, term = 1;
    for (int k = 1; k < 30; k++)
    {
        sum += term;
        term /= k;
    }
    return fabs(sum - M_E) <= tolerance;
}

static void *work(void *argument)
{
    worker *self = argument;
    load *shared = self->shared;
    while (!atomic_load(&shared->stop))
    {
        int good = integer_check(20000);
        for (int i = 0; shared->extended && i < shared->iterations; i++)
        {
            good = good && float_check(shared->tolerance);
        }
        if (!good)
        {
            atomic_store(&shared->failed, 1);
        }
        atomic_fetch_add(&shared->operations[self->index], 1);
    }
    return NULL;
}

static int thread_count(const char *json)
{
    int count = (int)json_number(json, "coreCount", 0);
    if (count == 0)
    {
        count = (int)sysconf(_SC_NPROCESSORS_ONLN);
    }
    return count > MAX_THREADS ? MAX_THREADS : count;
}

static const wchar16 *answer(int code, const char *message, const char *state, int progress)
{
    char escaped[2048], text[4096];
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"returnMessage\":\"%s\",\"state\":\"%s\",\"progress\":%d}",
             code, json_escape(message, escaped, sizeof escaped), state, progress);
    return standin_answer(text);
}

/* Runs threads threads for seconds, reporting progress; fills operations. 1 when cancelled. */
static int run_load(load *shared, int threads, double seconds, progress_callback progress, const volatile uint8_t *cancel)
{
    pthread_t ids[MAX_THREADS];
    worker workers[MAX_THREADS];
    int started = 0, cancelled;
    for (; started < threads; started++)
    {
        workers[started].shared = shared;
        workers[started].index = started;
        if (pthread_create(&ids[started], NULL, work, &workers[started]) != 0)
        {
            break;
        }
    }
    cancelled = standin_run(seconds, 0, 99, progress, cancel);
    atomic_store(&shared->stop, 1);
    for (int i = 0; i < started; i++)
    {
        pthread_join(ids[i], NULL);
    }
    return cancelled;
}

static const wchar16 *stress(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel,
                             int extended, int success, int failure)
{
    const char *json = standin_utf8(jsonInput);
    int threads = thread_count(json);
    double seconds = json_number(json, "stressSeconds", 10);
    static _Thread_local load shared;
    char message[256];
    shared = (load){0};
    shared.extended = extended;
    shared.iterations = (int)json_number(json, "iterations", 1);
    shared.tolerance = json_number(json, "tolerance", 1e-9);
    if (threads < 1 || seconds < 0)
    {
        return answer(failure, "Invalid input: coreCount and stressSeconds may not be negative.", "Faulted", 0);
    }
    if (run_load(&shared, threads, seconds, progress, cancel))
    {
        return answer(725995801, "The test was cancelled.", "Cancelled", 0);
    }
    if (atomic_load(&shared.failed))
    {
        return answer(failure, "A computation gave a wrong result.", "Faulted", 99);
    }
    long long total = 0;
    for (int i = 0; i < threads; i++)
    {
        total += atomic_load(&shared.operations[i]);
    }
    snprintf(message, sizeof message, "%d threads passed %lld checked computations in %g s.", threads, total, seconds);
    if (progress != NULL)
    {
        progress(100);
    }
    return answer(success, message, "Completed", 100);
}

const wchar16 *RunNonFusionStressTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    return stress(jsonInput, progress, cancel, 0, 227995711, 727995711);
}

const wchar16 *RunNonFusionExtendedStressTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    return stress(jsonInput, progress, cancel, 1, 226995701, 726995701);
}

/* Each thread's rate, in thousands of checked computations a second, over a one-second run. */
const wchar16 *RunNonFusionSpeedTest(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    int threads = thread_count(json);
    static _Thread_local load shared;
    char message[4096];
    int length;
    shared = (load){0};
    if (threads < 1)
    {
        return answer(725995781, "Invalid input: coreCount may not be negative.", "Faulted", 0);
    }
    if (run_load(&shared, threads, 1.0, progress, cancel))
    {
        return answer(725995801, "The test was cancelled.", "Cancelled", 0);
    }
    if (atomic_load(&shared.failed))
    {
        return answer(725995781, "A computation gave a wrong result.", "Faulted", 99);
    }
    length = snprintf(message, sizeof message, "Rates (thousand computations/s):");
    for (int i = 0; i < threads && length < (int)sizeof message - 32; i++)
    {
        length += snprintf(message + length, sizeof message - length, " thread %d: %.1f;", i,
                           atomic_load(&shared.operations[i]) / 1000.0);
    }
    if (progress != NULL)
    {
        progress(100);
    }
    return answer(225995780, message, "Completed", 100);
}
