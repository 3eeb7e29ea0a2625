/* Stand-in for Windows' ole32.dll, of which the program calls only CoRegisterMessageFilter.
   Mono loads it as libole32.so. It keeps one message filter for each thread, as COM does. */

typedef struct Unknown Unknown;

/* The first three slots of every COM vtable: QueryInterface, AddRef, Release. */
typedef struct
{
    long (*QueryInterface)(Unknown *self, const void *iid, void **object);
    unsigned long (*AddRef)(Unknown *self);
    unsigned long (*Release)(Unknown *self);
} UnknownVtbl;

struct Unknown
{
    const UnknownVtbl *vtbl;
};

/* IOleMessageFilter's vtable, up to the slot that the stand-in calls. */
typedef struct
{
    UnknownVtbl unknown;
    int (*HandleInComingCall)(Unknown *self, int callType, void *caller, int tickCount, void *interfaceInfo);
    int (*RetryRejectedCall)(Unknown *self, void *callee, int tickCount, int rejectType);
} MessageFilterVtbl;

static __thread Unknown *current;

/* Makes newFilter (or none, for NULL) the thread's filter and hands back the previous one. */
int CoRegisterMessageFilter(Unknown *newFilter, Unknown **oldFilter)
{
    Unknown *previous = current;

    /* The filter kept here holds a reference, which passes to the caller with oldFilter. */
    if (newFilter)
    {
        newFilter->vtbl->AddRef(newFilter);
    }
    current = newFilter;
    if (oldFilter)
    {
        *oldFilter = previous;
    }
    else if (previous)
    {
        previous->vtbl->Release(previous);
    }
    return 0; /* S_OK */
}

/* Not ole32's: what COM does when a callee rejects a call of this thread's. It asks the thread's
   filter, and answers the ms to wait before the retry, or -1, with no filter, to give up. */
int RetryRejectedCall(int tickCount, int rejectType)
{
    if (!current)
    {
        return -1;
    }
    return ((const MessageFilterVtbl *)current->vtbl)->RetryRejectedCall(current, 0, tickCount, rejectType);
}
