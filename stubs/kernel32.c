/*
 * Stand-in for Windows' kernel32.dll, which this library's host provides on Windows. Only
 * LoadLibrary is here, the one function that Extensions.LoadNativeAssembly imports. The build
 * compiles it into kernel32.dll in the output folder, where .NET on Linux finds the import.
 *
 * RTLD_LOCAL keeps the library's symbols out of the global namespace, as Windows does: with
 * RTLD_GLOBAL, System.Data.SQLite's own copy of the interop library crashed the process.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW | RTLD_LOCAL);
}
