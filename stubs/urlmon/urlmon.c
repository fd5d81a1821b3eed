/* Stand-in for Windows' urlmon.dll: CoInternetGetSession and the session's RegisterNameSpace.
   The session accepts a namespace registration and holds its class factory, as urlmon does. */
#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct Unknown { void **vtbl; } Unknown;
typedef uint32_t (*AddRefFn)(Unknown *);
typedef uint32_t (*ReleaseFn)(Unknown *);

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IInternetSession = { 0x79eac9e7, 0xbaf9, 0x11ce, { 0x8c, 0x82, 0x00, 0xaa, 0x00, 0x4b, 0xa9, 0x0b } };

/* The registered namespace's class factory */
static Unknown *registered_factory;

static HRESULT session_query_interface(Unknown *self, const GUID *riid, void **object)
{
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) == 0 || memcmp(riid, &IID_IInternetSession, sizeof(GUID)) == 0) {
        *object = self;
        return S_OK;
    }
    *object = 0;
    return E_NOINTERFACE;
}

static uint32_t session_add_ref(Unknown *self) { return 1; }
static uint32_t session_release(Unknown *self) { return 1; }

static HRESULT session_register_name_space(Unknown *self, Unknown *factory, const GUID *clsid, const uint16_t *protocol,
                                           uint32_t pattern_count, const uint16_t **patterns, uint32_t reserved)
{
    ((AddRefFn)factory->vtbl[1])(factory);
    if (registered_factory)
        ((ReleaseFn)registered_factory->vtbl[2])(registered_factory);
    registered_factory = factory;
    return S_OK;
}

static HRESULT session_not_implemented(Unknown *self) { return E_NOTIMPL; }

static void *session_vtbl[] = {
    session_query_interface, session_add_ref, session_release, session_register_name_space,
    session_not_implemented, /* UnregisterNameSpace */
    session_not_implemented, /* RegisterMimeFilter */
    session_not_implemented, /* UnregisterMimeFilter */
    session_not_implemented, /* CreateBinding */
    session_not_implemented, /* SetSessionOption */
    session_not_implemented  /* GetSessionOption */
};
static Unknown session = { session_vtbl };

HRESULT CoInternetGetSession(uint32_t session_mode, Unknown **internet_session, uint32_t reserved)
{
    *internet_session = &session;
    return S_OK;
}
