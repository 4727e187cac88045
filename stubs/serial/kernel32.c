/* Stand-in for the kernel32.dll functions that GalbeTor's WSC4CSerialCOM imports: LoadLibrary,
   GetProcAddress and FreeLibrary over dlopen, dlsym and dlclose. A library is looked up in this
   stand-in's own folder, as Windows looks in the program's folder. GalbeTor.dll.config maps
   kernel32.dll here under Mono. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    Dl_info self;
    char path[4096];
    const char *slash;

    if (!dladdr((void *)LoadLibrary, &self) || (slash = strrchr(self.dli_fname, '/')) == NULL)
        return dlopen(fileName, RTLD_NOW);
    snprintf(path, sizeof path, "%.*s/%s", (int)(slash - self.dli_fname), self.dli_fname, fileName);
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
