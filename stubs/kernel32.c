/* Stands in on Linux for kernel32's GetModuleHandle and FreeLibrary, through the dynamic loader. */
#include <dlfcn.h>
#include <stddef.h>

/* The handle of a library already loaded, without keeping a reference to it; NULL if it is not. */
void *GetModuleHandle(const char *name)
{
    void *handle = dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
    if (handle != NULL)
        dlclose(handle);
    return handle;
}

/* Drops one reference to the library; nonzero on success. */
int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
