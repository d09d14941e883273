/*
 * Stand-in for the kernel32.dll power-request calls the label printer makes, built as
 * libkernel32.so next to the exe and imported as DllImport("kernel32") (Mono maps "kernel32.dll"
 * itself to __Internal):
 *   gcc -shared -fPIC -o libkernel32.so kernel32.c
 * There is no power manager to tell here: a request is kept in memory with its reason and the
 * request types set on it, as Windows does for the calling process. Errors go to errno, which is
 * what Marshal.GetLastWin32Error reads under Mono, using the Windows error numbers.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87

#define POWER_REQUEST_CONTEXT_VERSION 0
#define POWER_REQUEST_CONTEXT_SIMPLE_STRING 0x1
#define POWER_REQUEST_CONTEXT_DETAILED_STRING 0x2
#define POWER_REQUEST_TYPE_COUNT 4 /* DisplayRequired, SystemRequired, AwayModeRequired, ExecutionRequired */
#define MAX_REASON 512

typedef uint16_t WCHAR;

/* REASON_CONTEXT: Version, Flags, then a union whose first member for SIMPLE_STRING is LPWSTR. */
typedef struct {
    uint32_t Version;
    uint32_t Flags;
    union {
        struct {
            void *LocalizedReasonModule;
            uint32_t LocalizedReasonId;
            uint32_t ReasonStringCount;
            WCHAR **ReasonStrings;
        } Detailed;
        WCHAR *SimpleReasonString;
    } Reason;
} REASON_CONTEXT;

typedef struct power_request {
    struct power_request *next;
    uint32_t flags;
    unsigned int active[POWER_REQUEST_TYPE_COUNT];
    WCHAR reason[MAX_REASON];
} power_request;

/* Every request made, so a handle is checked without touching memory it may not point to. */
static power_request *requests;
static pthread_mutex_t requests_lock = PTHREAD_MUTEX_INITIALIZER;

/* HANDLE PowerCreateRequest(PREASON_CONTEXT): the handle (INVALID_HANDLE_VALUE on failure). */
void *PowerCreateRequest(const REASON_CONTEXT *context)
{
    if (context == NULL || context->Version != POWER_REQUEST_CONTEXT_VERSION
        || (context->Flags & (POWER_REQUEST_CONTEXT_SIMPLE_STRING | POWER_REQUEST_CONTEXT_DETAILED_STRING)) == 0) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)(intptr_t)-1;
    }

    power_request *request = calloc(1, sizeof *request);
    if (request == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return (void *)(intptr_t)-1;
    }
    request->flags = context->Flags;

    /* The reason is copied, as Windows does, so the caller's string may go away. */
    const WCHAR *reason = (context->Flags & POWER_REQUEST_CONTEXT_SIMPLE_STRING) ? context->Reason.SimpleReasonString : NULL;
    for (size_t i = 0; reason != NULL && reason[i] != 0 && i < MAX_REASON - 1; i++)
        request->reason[i] = reason[i];

    pthread_mutex_lock(&requests_lock);
    request->next = requests;
    requests = request;
    pthread_mutex_unlock(&requests_lock);
    return request;
}

/* BOOL PowerSetRequest(HANDLE, POWER_REQUEST_TYPE) */
int PowerSetRequest(void *handle, int type)
{
    if (type < 0 || type >= POWER_REQUEST_TYPE_COUNT) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    pthread_mutex_lock(&requests_lock);
    power_request *request = requests;
    while (request != NULL && (void *)request != handle)
        request = request->next;
    if (request != NULL)
        request->active[type]++;
    pthread_mutex_unlock(&requests_lock);

    if (request == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}
