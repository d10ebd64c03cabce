/* Stand-in for the parts of kernel32.dll that the project calls, on Linux. CreateFile opens a
 * drive (\\.\PHYSICALDRIVEn is the n-th disk of /sys/block, a plain name such as sda that disk)
 * as its /sys/block/<disk>/queue/rotational file, and DeviceIoControl answers the seek-penalty
 * query from it. The DLL directory calls keep a list of the directories added. */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int is_disk(const struct dirent *entry)
{
    return entry->d_name[0] != '.' && strncmp(entry->d_name, "loop", 4) != 0 && strncmp(entry->d_name, "ram", 3) != 0;
}

intptr_t CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, void *templateFile)
{
    const char *name = fileName, *slash;
    char disk[256] = "", path[512];
    struct dirent **disks;
    int count, fd;
    (void)access, (void)share, (void)security, (void)disposition, (void)flags, (void)templateFile;
    while ((slash = strpbrk(name, "\\/")) != NULL)
    {
        name = slash + 1;
    }
    if (strncmp(name, "PHYSICALDRIVE", 13) == 0)
    {
        int index = atoi(name + 13);
        count = scandir("/sys/block", &disks, is_disk, alphasort);
        for (int i = 0; i < count; i++)
        {
            if (i == index)
            {
                snprintf(disk, sizeof disk, "%s", disks[i]->d_name);
            }
            free(disks[i]);
        }
        if (count >= 0)
        {
            free(disks);
        }
    }
    else
    {
        snprintf(disk, sizeof disk, "%s", name);
    }
    snprintf(path, sizeof path, "/sys/block/%s/queue/rotational", disk);
    fd = disk[0] ? open(path, O_RDONLY) : -1;
    return fd < 0 ? -1 : fd;
}

typedef struct
{
    int32_t propertyId;
    int32_t queryType;
    uint8_t additionalParameters;
} storage_property_query;

typedef struct
{
    uint32_t version;
    uint32_t size;
    uint8_t incursSeekPenalty;
} seek_penalty_descriptor;

/* Answers IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceSeekPenaltyProperty only. */
int DeviceIoControl(intptr_t device, int code, storage_property_query *in, int inSize, seek_penalty_descriptor *out,
                    int outSize, int *bytesReturned, void *overlapped)
{
    char rotational = 0;
    (void)overlapped;
    *bytesReturned = 0;
    if (code != 0x2d1400 || in == NULL || inSize < (int)sizeof *in || in->propertyId != 7 || out == NULL ||
        outSize < (int)sizeof *out || pread((int)device, &rotational, 1, 0) != 1)
    {
        return 0;
    }
    out->version = sizeof *out;
    out->size = sizeof *out;
    out->incursSeekPenalty = rotational == '1';
    *bytesReturned = sizeof *out;
    return 1;
}
