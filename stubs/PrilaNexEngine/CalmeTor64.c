/* Stand-in for CalmeTor64.dll, the native engine that the server programs load (Workbook.Initialize).
   It is no engine: its export InitializeInterop hands the managed callback to the managed engine
   stand-in (PrilaNex.Engine.dll beside this file, NativeEngine.InitializeInterop), which fills the
   CallbackInfo table and calls it. Its other exports are forwarders: the engine functions whose
   add-in delegates pass a buffer (a StringBuilder, an [Out] array of structs), for which Mono makes
   no native entry; each calls the function its <name>_target holds (set by the managed stand-in: a
   delegate taking the buffer as a pointer). Built on Linux for Mono, whose runtime functions it calls. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

typedef void *(*domain_get_t)(void);
typedef void *(*assembly_open_t)(void *domain, const char *path);
typedef void *(*get_image_t)(void *assembly);
typedef void *(*class_from_name_t)(void *image, const char *name_space, const char *name);
typedef void *(*method_from_name_t)(void *klass, const char *name, int param_count);
typedef void *(*runtime_invoke_t)(void *method, void *obj, void **params, void **exc);

void InitializeInterop(void *callback)
{
    Dl_info self;
    char path[4096];
    dladdr((void *)InitializeInterop, &self);
    snprintf(path, sizeof path, "%s", self.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "PrilaNex.Engine.dll");

    void *domain = ((domain_get_t)dlsym(RTLD_DEFAULT, "mono_domain_get"))();
    void *assembly = ((assembly_open_t)dlsym(RTLD_DEFAULT, "mono_domain_assembly_open"))(domain, path);
    if (!assembly)
    {
        fprintf(stderr, "CalmeTor64 stand-in: %s not found\n", path);
        return;
    }
    void *image = ((get_image_t)dlsym(RTLD_DEFAULT, "mono_assembly_get_image"))(assembly);
    void *klass = ((class_from_name_t)dlsym(RTLD_DEFAULT, "mono_class_from_name"))(image, "PrilaNex.Engine", "NativeEngine");
    void *method = ((method_from_name_t)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name"))(klass, "InitializeInterop", 1);
    void *args[] = { &callback };
    ((runtime_invoke_t)dlsym(RTLD_DEFAULT, "mono_runtime_invoke"))(method, NULL, args, NULL);
}

int (*XlCall_GetName_target)(void *pName, int *nameLength);

int XlCall_GetName(void *pName, int *nameLength)
{
    return XlCall_GetName_target(pName, nameLength);
}

int (*XlCall_GetWorkspace_target)(void *pVersion, int *versionLength, int option);

int XlCall_GetWorkspace(void *pVersion, int *versionLength, int option)
{
    return XlCall_GetWorkspace_target(pVersion, versionLength, option);
}

void (*FormulaRegions_getAreas_target)(void *instance, void *regionPtr, void *areaArray);

void FormulaRegions_getAreas(void *instance, void *regionPtr, void *areaArray)
{
    FormulaRegions_getAreas_target(instance, regionPtr, areaArray);
}
