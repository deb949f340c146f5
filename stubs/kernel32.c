/*
 * Stands in for Windows' kernel32.dll on Linux: Mono loads it as libkernel32.so from beside the
 * program for PhotoInference's [DllImport("kernel32")] calls. LoadLibraryExW takes a UTF-16 path
 * and dlopens it, GetProcAddress is dlsym and FreeLibrary is dlclose. Linux's ONNX Runtime takes
 * CreateSession's model path (OrtApi slot 7) as UTF-8 where Windows takes UTF-16, so for
 * "OrtGetApiBase" it hands out an API base whose table has a CreateSession that converts the path.
 * Built by stubs/place with gcc; never part of a Windows build.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void *(*Function)();
typedef struct { const Function *(*GetApi)(uint32_t); const char *(*GetVersionString)(void); } ApiBase;
typedef void *(*CreateSession)(void *, const char *, void *, void **);

/* Slots copied from the runtime's table; PhotoInference reads slots 2 to 100. */
enum { Slots = 160, CreateSessionSlot = 7 };
static const ApiBase *(*realBase)(void);
static CreateSession realCreate;
static Function api[Slots];
static ApiBase base;

static char *Utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

static void *WideCreateSession(void *environment, const uint16_t *path, void *options, void **session)
{
    char *file = Utf8(path);
    void *status = realCreate(environment, file, options, session);
    free(file);
    return status;
}

static const Function *GetApi(uint32_t version)
{
    const Function *real = realBase()->GetApi(version);
    if (!real) return NULL;
    memcpy(api, real, sizeof api);
    realCreate = (CreateSession)api[CreateSessionSlot];
    api[CreateSessionSlot] = (Function)WideCreateSession;
    return api;
}

static const ApiBase *OrtGetApiBase(void)
{
    base.GetApi = GetApi;
    base.GetVersionString = realBase()->GetVersionString;
    return &base;
}

void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags)
{
    char *path = Utf8(file);
    void *library = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return library;
}


void *GetProcAddress(void *library, const char *name)
{
    void *function = dlsym(library, name);
    if (!function || strcmp(name, "OrtGetApiBase")) return function;
    realBase = (const ApiBase *(*)(void))function;
    return (void *)OrtGetApiBase;
}

int FreeLibrary(void *library) { return dlclose(library) == 0; }
