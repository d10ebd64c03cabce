/* Stand-in for the parts of kernel32.dll that the project calls, on Linux. CreateFile opens a
 * drive (\\.\PHYSICALDRIVEn is the n-th disk of /sys/block, a plain name such as sda that disk)
 * as its /sys/block/<disk>/queue/rotational file, and DeviceIoControl answers the seek-penalty
 * query from it. The DLL directory calls keep the directories added: a cookie is a directory's
 * slot, and only a directory that exists is added. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_DLL_DIRECTORIES 32

static char *dll_directories[MAX_DLL_DIRECTORIES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int SetDefaultDllDirectories(uint32_t flags)
{
    /* LOAD_LIBRARY_SEARCH_APPLICATION_DIR, _USER_DIRS, _SYSTEM32 and _DEFAULT_DIRS are all there is. */
    if (flags == 0 || (flags & ~0x1E00u) != 0)
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}

/* The path comes as UTF-16; it is kept as UTF-8. */
void *AddDllDirectory(const uint16_t *path)
{
    char utf8[4096];
    size_t n = 0;
    struct stat folder;
    for (; path != NULL && *path && n + 4 < sizeof utf8; path++)
    {
        uint16_t c = *path;
        if (c < 0x80)
        {
            utf8[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            utf8[n++] = (char)(0xC0 | (c >> 6)), utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8[n++] = (char)(0xE0 | (c >> 12)), utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F)), utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[n] = 0;
    if (stat(utf8, &folder) != 0 || !S_ISDIR(folder.st_mode))
    {
        errno = ENOENT;
        return NULL;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_DLL_DIRECTORIES; i++)
    {
        if (dll_directories[i] == NULL && (dll_directories[i] = strdup(utf8)) != NULL)
        {
            pthread_mutex_unlock(&lock);
            return &dll_directories[i];
        }
    }
    pthread_mutex_unlock(&lock);
    errno = ENOMEM;
    return NULL;
}

int RemoveDllDirectory(void *cookie)
{
    char **slot = cookie;
    if (slot < dll_directories || slot >= dll_directories + MAX_DLL_DIRECTORIES || *slot == NULL)
    {
        errno = EINVAL;
        return 0;
    }
    pthread_mutex_lock(&lock);
    free(*slot);
    *slot = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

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
