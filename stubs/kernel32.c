/*
 * Stand-in for the Windows host on this Linux machine: the kernel32 call DeskZone makes
 * (libkernel32.so). A module handle is the dynamic loader's handle of that module.
 */
#include "host.h"
#include <dlfcn.h>
#include <stdlib.h>

/* NULL: the program itself; a name: that library if it is loaded. */
API void *GetModuleHandleW(const WCHAR *name)
{
    if (!name) return dlopen(NULL, RTLD_LAZY);
    char *s = dz_utf8(name);
    void *h = dlopen(s, RTLD_LAZY | RTLD_NOLOAD);
    free(s);
    return h;
}
