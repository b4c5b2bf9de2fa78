/* Stand-in for Windows' kernel32.dll, with only the functions that the library's jobs reach under
   Mono: the execution state is only kept, and libraries are loaded through dlopen. */
#include <dlfcn.h>

static unsigned int executionState = 0;

unsigned int SetThreadExecutionState(unsigned int esFlags)
{
    unsigned int previous = executionState;
    executionState = esFlags;
    return previous;
}

void *LoadLibrary(const char *filename)
{
    return dlopen(filename, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procname)
{
    return dlsym(module, procname);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
