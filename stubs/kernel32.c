/* Stand-in for the Windows system library kernel32.dll, which Linux lacks: the three calls that
 * NativeMethods imports, mapped onto dlopen, dlsym and dlclose. Built as kernel32.dll beside the
 * program's executable. */
#include <dlfcn.h>

void *LoadLibrary(const char *sFile)
{
    return dlopen(sFile, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *hModule, const char *sName)
{
    return dlsym(hModule, sName);
}

int FreeLibrary(void *hModule)
{
    return dlclose(hModule) == 0;
}
