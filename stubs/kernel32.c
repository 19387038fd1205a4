/*
 * Stand-in for the Windows kernel32 calls that MeldeTec imports; Mono maps kernel32.dll here
 * through the dllmap in MeldeTec.exe.config. LoadLibrary/FreeLibrary are dlopen/dlclose of the
 * backslash path; CreateFile/ReadFile/WriteFile/CloseHandle are open/read/write/close of the named
 * path (an "LPT1" in the working directory is the LPT device). Every other call answers failure.
 */
#include <dlfcn.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

static char *unix_path(const char *path)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

void *LoadLibrary(const char *name)
{
    char *p = unix_path(name);
    void *h = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    free(p);
    return h;
}

int FreeLibrary(void *h)
{
    return h != NULL && dlclose(h) == 0;
}

/* Answers -1 (INVALID_HANDLE_VALUE) on failure; OPEN_EXISTING never creates the file. */
intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    int mode = O_WRONLY;
    if (access & GENERIC_READ)
        mode = (access & GENERIC_WRITE) ? O_RDWR : O_RDONLY;
    char *p = unix_path(name);
    int fd = open(p, mode | O_NOCTTY);
    free(p);
    return fd;
}

int WriteFile(intptr_t h, const void *buf, int len, int *written, void *overlapped)
{
    ssize_t n = write((int)h, buf, (size_t)len);
    *written = n < 0 ? 0 : (int)n;
    return n == len;
}

/* A device that has nothing to say within a second fails the read, as a port timeout does. */
int ReadFile(intptr_t h, void *buf, int len, int *done, void *overlapped)
{
    struct pollfd p = { (int)h, POLLIN, 0 };
    *done = 0;
    if (poll(&p, 1, 1000) != 1)
        return 0;
    ssize_t n = read((int)h, buf, (size_t)len);
    if (n < 0)
        return 0;
    *done = (int)n;
    return 1;
}

int CloseHandle(intptr_t h)
{
    return close((int)h) == 0;
}

int DeviceIoControl(intptr_t h, int code, void *in, int insize, void *out, int outsize,
                    int *returned, void *overlapped)
{
    *returned = 0;
    return 0;
}

uint32_t SetDevicePower(const char *device, uint32_t flag, uint32_t mode)
{
    return 0;
}
