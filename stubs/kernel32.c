/*
 * Stand-in for the file-mapping part of Windows' kernel32, built as libkernel32.so so that
 * Win32API's DllImport("kernel32") finds it under Mono. Only the functions Win32API declares.
 * A named file mapping is the POSIX shared-memory object of that name (shm_open), which the
 * stand-in Control Center creates; a handle is the object's file descriptor plus one, so that
 * NULL stays the failure value as on Windows.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define FILE_MAP_WRITE 0x0002

typedef struct {
    uint16_t wProcessorArchitecture;
    uint16_t wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors;
    uint32_t dwProcessorType;
    uint32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

/* UnmapViewOfFile gets only the address, so each view's length is kept here. */
struct view { void *address; size_t length; struct view *next; };
static struct view *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

void *OpenFileMappingA(uint32_t access, int inherit, const char *name)
{
    char path[300];
    int fd;

    (void)inherit;
    snprintf(path, sizeof path, "/%s", name);
    fd = shm_open(path, (access & FILE_MAP_WRITE) ? O_RDWR : O_RDONLY, 0);
    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

void *MapViewOfFile(void *handle, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t bytes)
{
    int fd = (int)(intptr_t)handle - 1;
    off_t offset = (off_t)(((uint64_t)offsetHigh << 32) | offsetLow);
    struct stat st;
    struct view *v;
    void *address;

    /* As on Windows, a view past the end of the mapping fails (here it would fault on use). */
    if (fstat(fd, &st) != 0 || offset + (off_t)bytes > st.st_size)
        return NULL;
    address = mmap(NULL, bytes, (access & FILE_MAP_WRITE) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, fd, offset);
    if (address == MAP_FAILED)
        return NULL;
    v = malloc(sizeof *v);
    v->address = address;
    v->length = bytes;
    pthread_mutex_lock(&views_lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&views_lock);
    return address;
}

int UnmapViewOfFile(void *address)
{
    struct view **p, *v;
    int ok = 0;

    pthread_mutex_lock(&views_lock);
    for (p = &views; *p != NULL; p = &(*p)->next) {
        if ((*p)->address == address) {
            v = *p;
            *p = v->next;
            ok = munmap(v->address, v->length) == 0;
            free(v);
            break;
        }
    }
    pthread_mutex_unlock(&views_lock);
    return ok;
}

int FlushViewOfFile(void *address, size_t bytes)
{
    return msync(address, bytes, MS_SYNC) == 0;
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle - 1) == 0;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
    memset(info, 0, sizeof *info);
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->dwAllocationGranularity = info->dwPageSize;
    info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}
