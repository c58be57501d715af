/*
 * Stand-in for kernel32's LoadLibrary, which Linux does not have (not Windows code): built as
 * libkernel32.so for FreqCnt.Externs.LoadLibrary. It reads Windows path separators as '/',
 * loads the file with dlopen and returns its handle, or NULL with errno set for
 * Marshal.GetLastWin32Error.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *LoadLibrary(const char *name)
{
    char *path = strdup(name), *p;
    void *handle;
    int error;

    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    handle = dlopen(path, RTLD_NOW);
    error = access(path, R_OK) ? errno : ENOEXEC;
    free(path);
    if (!handle)
        errno = error;
    return handle;
}
