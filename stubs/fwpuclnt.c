/* Stand-in for Windows' fwpuclnt.dll: holds its objects in memory,
   refuses what the engine refuses for LanneDex's calls, prints each change, filters nothing. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t UINT32;
typedef void *HANDLE;
typedef struct { UINT32 data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { WCHAR *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { UINT32 size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { UINT32 addr, mask; } FWP_V4_ADDR_AND_MASK;
typedef struct {
    UINT32 type;
    union { uint8_t uint8; uint16_t uint16; FWP_BYTE_BLOB *byteBlob; FWP_V4_ADDR_AND_MASK *v4AddrMask; };
} FWP_VALUE0;
typedef struct { GUID fieldKey; UINT32 matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct {
    GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; UINT32 flags, txnWaitTimeoutInMSec, processId;
    void *sid; WCHAR *username; int kernelMode;
} FWPM_SESSION0;
typedef struct {
    GUID providerKey; FWPM_DISPLAY_DATA0 displayData; UINT32 flags; FWP_BYTE_BLOB providerData;
    WCHAR *serviceName;
} FWPM_PROVIDER0;
typedef struct {
    GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; UINT32 flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; uint16_t weight;
} FWPM_SUBLAYER0;
typedef struct {
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; UINT32 flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; GUID layerKey, subLayerKey; FWP_VALUE0 weight;
    UINT32 numFilterConditions; FWPM_FILTER_CONDITION0 *filterCondition;
    struct { UINT32 type; GUID filterType; } action;
    union { uint64_t rawContext; GUID providerContextKey; };
    GUID *reserved; uint64_t filterId; FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

/* Each object has a row, never reused; its id, and a session's handle, is the row plus one. A GUID
   is printed as its first group. */
enum { DELETED, SESSION, PROVIDER, SUBLAYER, FILTER, ROWS = 4096 };
static const char *kinds[] = { "", "session", "provider", "sublayer", "filter" };
static struct { int kind; GUID key, provider, subLayer; } rows[ROWS];
static unsigned long count;

/* field 0, 1 or 2: the row's key, provider or sublayer */
static uint64_t find(int kind, int field, const GUID *key)
{
    for (unsigned long i = 0; key && i < count; i++)
        if (rows[i].kind == kind && !memcmp(&rows[i].key + field, key, sizeof(GUID)))
            return i + 1;
    return 0;
}

static int known(HANDLE engine)
{
    return (uintptr_t)engine - 1 < count && rows[(uintptr_t)engine - 1].kind == SESSION;
}

/* The provider and sublayer, where given, must exist; a filter's caller ends its line. */
static UINT32 add(HANDLE engine, int kind, const GUID *key, const GUID *provider, const GUID *subLayer, uint64_t *id)
{
    if (kind != SESSION && !known(engine))
        return 6; /* ERROR_INVALID_HANDLE */
    if (find(kind, 0, key))
        return 0x80320009; /* FWP_E_ALREADY_EXISTS */
    if (provider && !find(PROVIDER, 0, provider))
        return 0x80320005; /* FWP_E_PROVIDER_NOT_FOUND */
    if (subLayer && !find(SUBLAYER, 0, subLayer))
        return 0x80320007; /* FWP_E_SUBLAYER_NOT_FOUND */
    if (count == ROWS)
        return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    rows[count].kind = kind;
    rows[count].key = key ? *key : (GUID){ 0 };
    rows[count].provider = provider ? *provider : (GUID){ 0 };
    rows[count].subLayer = subLayer ? *subLayer : (GUID){ 0 };
    if (id)
        *id = count + 1;
    printf("fwpuclnt: %s %lu added%s", kinds[kind], ++count, kind == FILTER ? ":" : "\n");
    fflush(stdout);
    return 0;
}

static UINT32 delete(HANDLE engine, int kind, uint64_t id, UINT32 notFound, int inUse)
{
    if (!known(engine))
        return 6; /* ERROR_INVALID_HANDLE */
    if (id - 1 >= count || rows[id - 1].kind != kind)
        return notFound;
    if (inUse)
        return 0x8032000A; /* FWP_E_IN_USE */
    rows[id - 1].kind = DELETED;
    printf("fwpuclnt: %s %lu deleted\n", kinds[kind], (unsigned long)id);
    fflush(stdout);
    return 0;
}

UINT32 FwpmEngineOpen0(const WCHAR *server, UINT32 authnService, void *authIdentity, const FWPM_SESSION0 *session,
                       HANDLE *engine)
{
    return add(NULL, SESSION, &session->sessionKey, NULL, NULL, (uint64_t *)engine);
}

UINT32 FwpmEngineClose0(HANDLE engine)
{
    return delete(engine, SESSION, (uintptr_t)engine, 6, 0);
}

UINT32 FwpmProviderAdd0(HANDLE engine, const FWPM_PROVIDER0 *provider, void *sd)
{
    return add(engine, PROVIDER, &provider->providerKey, NULL, NULL, NULL);
}

UINT32 FwpmProviderDeleteByKey0(HANDLE engine, const GUID *key)
{
    return delete(engine, PROVIDER, find(PROVIDER, 0, key), 0x80320005, find(SUBLAYER, 1, key) || find(FILTER, 1, key));
}

UINT32 FwpmSubLayerAdd0(HANDLE engine, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    return add(engine, SUBLAYER, &subLayer->subLayerKey, subLayer->providerKey, NULL, NULL);
}

UINT32 FwpmSubLayerDeleteByKey0(HANDLE engine, const GUID *key)
{
    return delete(engine, SUBLAYER, find(SUBLAYER, 0, key), 0x80320007, find(FILTER, 2, key) != 0);
}

UINT32 FwpmFilterAdd0(HANDLE engine, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    if (filter->weight.type == 1 && filter->weight.uint8 > 15)
        return 0x80320025; /* FWP_E_INVALID_WEIGHT */
    UINT32 result = add(engine, FILTER, NULL, filter->providerKey, &filter->subLayerKey, id);
    if (result)
        return result;
    printf(" layer %08x, action 0x%x, weight %u", filter->layerKey.data1, filter->action.type, filter->weight.uint8);
    for (UINT32 i = 0; i < filter->numFilterConditions; i++) {
        const FWP_VALUE0 *value = &filter->filterCondition[i].conditionValue;
        printf(", %08x = ", filter->filterCondition[i].fieldKey.data1);
        if (value->type == 1 || value->type == 2) /* FWP_UINT8, FWP_UINT16 */
            printf("%u", value->type == 1 ? value->uint8 : value->uint16);
        else if (value->type == 0x100) /* FWP_V4_ADDR_MASK */
            printf("0x%08x/0x%08x", value->v4AddrMask->addr, value->v4AddrMask->mask);
        else if (value->type == 12) /* FWP_BYTE_BLOB_TYPE */
            printf("%u bytes", value->byteBlob->size);
    }
    printf("\n");
    fflush(stdout);
    return 0;
}

UINT32 FwpmFilterDeleteById0(HANDLE engine, uint64_t id)
{
    return delete(engine, FILTER, id, 0x80320003, 0);
}

/* The app id of a file that exists: its path in lower case, UTF-16 with its terminating zero. */
UINT32 FwpmGetAppIdFromFileName0(const WCHAR *fileName, FWP_BYTE_BLOB **appId)
{
    char path[4096] = { 0 };
    size_t length = 0, size;
    for (; fileName[length] && length < sizeof path - 1; length++)
        path[length] = fileName[length] < 0x80 ? fileName[length] : '?'; /* finds ASCII paths only */
    if (access(path, F_OK))
        return 2; /* ERROR_FILE_NOT_FOUND */
    size = (length + 1) * sizeof(WCHAR);
    *appId = malloc(sizeof(FWP_BYTE_BLOB) + size);
    **appId = (FWP_BYTE_BLOB){ size, (uint8_t *)(*appId + 1) };
    for (size_t i = 0; i <= length; i++)
        ((WCHAR *)(*appId)->data)[i] = fileName[i] >= 'A' && fileName[i] <= 'Z' ? fileName[i] + 32 : fileName[i];
    return 0;
}

void FwpmFreeMemory0(void **p)
{
    free(*p);
    *p = NULL;
}
