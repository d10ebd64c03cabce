/* Stand-in for ZenmeRio.dll, the native NIC IRQ and ping library, which drives network hardware
 * that isn't here and sends nothing to the network. The IRQ test answers the interrupt line of the
 * device index (the kernel's, where /sys lists an interface at that index with one); the ping test
 * checks its address and wait, and waits (at most a second) in place of the reply. */
#include "standin.h"

#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const wchar16 *answer(int code, const char *message, const char *state, int progress, int irq)
{
    char escaped[1024], text[2048];
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"returnMessage\":\"%s\",\"state\":\"%s\",\"progress\":%d,\"IRQNumber\":%d}",
             code, json_escape(message, escaped, sizeof escaped), state, progress, irq);
    return standin_answer(text);
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* The IRQ of the index-th network interface's device, or the PCI line 16 + index (INTA and on)
 * where the kernel lists none. */
static int irq_of(int index)
{
    struct dirent **names;
    int count = scandir("/sys/class/net", &names, NULL, by_name), irq = 16 + index, seen = 0;
    for (int i = 0; i < count; i++)
    {
        char path[512];
        FILE *file;
        if (names[i]->d_name[0] != '.' && seen++ == index)
        {
            snprintf(path, sizeof path, "/sys/class/net/%s/device/irq", names[i]->d_name);
            if ((file = fopen(path, "r")) != NULL)
            {
                if (fscanf(file, "%d", &irq) != 1)
                {
                    irq = 16 + index;
                }
                fclose(file);
            }
        }
        free(names[i]);
    }
    if (count >= 0)
    {
        free(names);
    }
    return irq;
}

const wchar16 *NativeIRQTestFunc(int deviceIndex, progress_callback progress, const volatile uint8_t *cancel)
{
    char message[128];
    if (deviceIndex < 0)
    {
        return answer(777995713, "No NIC at a negative device index.", "Failed", 0, 0);
    }
    if (standin_run(0.5, 0, 100, progress, cancel))
    {
        return answer(777995800, "The IRQ test was cancelled.", "Aborted", 0, 0);
    }
    int irq = irq_of(deviceIndex);
    snprintf(message, sizeof message, "NIC %d raises IRQ %d.", deviceIndex, irq);
    return answer(277995713, message, "Completed", 100, irq);
}

const wchar16 *NativePingTestFunc(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    char ip[256], message[512];
    unsigned char address[16];
    double wait = json_number(json, "waitTime", 0);
    json_string(json, "ip", ip, sizeof ip, "");
    if (inet_pton(AF_INET, ip, address) != 1 && inet_pton(AF_INET6, ip, address) != 1)
    {
        snprintf(message, sizeof message, "'%s' is not an IP address.", ip);
        return answer(777995715, message, "Failed", 0, 0);
    }
    if (wait <= 0)
    {
        return answer(777995716, "The wait time must be positive.", "Failed", 0, 0);
    }
    if (standin_run(wait > 1000 ? 1.0 : wait / 1000.0, 0, 100, progress, cancel))
    {
        return answer(777995800, "The ping test was cancelled.", "Aborted", 0, 0);
    }
    snprintf(message, sizeof message, "Reply from %s within %g ms.", ip, wait);
    return answer(277995715, message, "Completed", 100, 0);
}
