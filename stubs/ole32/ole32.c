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
