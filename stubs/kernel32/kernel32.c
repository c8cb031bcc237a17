/*
 * Stand-in for kernel32's named events (CreateEvent, OpenEvent, SetEvent, WaitForSingleObject),
 * which Mono does not provide. Events live in this process only: a handle is the event's
 * position in the table plus one, so 0 stays the failure value the callers test for.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_EVENTS 64
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define INFINITE 0xFFFFFFFFu

typedef struct
{
    char *name;
    int manualReset;
    int signalled;
} NamedEvent;

static NamedEvent events[MAX_EVENTS];
static int eventCount = 0;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static int FindEvent(const char *name)
{
    for (int i = 0; i < eventCount; ++i)
    {
        if (name != NULL && events[i].name != NULL && strcmp(events[i].name, name) == 0)
        {
            return i;
        }
    }
    return -1;
}

static NamedEvent *FromHandle(intptr_t handle)
{
    return (handle > 0 && handle <= eventCount) ? &events[handle - 1] : NULL;
}

/* Makes the named event, or returns the one that already has this name. */
intptr_t CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    pthread_mutex_lock(&lock);
    int index = FindEvent(name);
    if (index < 0 && eventCount < MAX_EVENTS)
    {
        index = eventCount++;
        events[index].name = name != NULL ? strdup(name) : NULL;
        events[index].manualReset = manualReset;
        events[index].signalled = initialState;
    }
    pthread_mutex_unlock(&lock);
    return index + 1;
}

/* Returns the named event only if it exists, else 0. */
intptr_t OpenEvent(intptr_t desiredAccess, int inheritHandle, const char *name)
{
    pthread_mutex_lock(&lock);
    int index = FindEvent(name);
    pthread_mutex_unlock(&lock);
    return index + 1;
}

int SetEvent(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    NamedEvent *event = FromHandle(handle);
    if (event != NULL)
    {
        event->signalled = 1;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return event != NULL;
}

/* Waits until the event is signalled or the time runs out; an auto-reset event is cleared. */
uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec += 1;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    NamedEvent *event = FromHandle(handle);
    int timedOut = 0;
    while (event != NULL && !event->signalled && !timedOut)
    {
        if (milliseconds == INFINITE)
        {
            pthread_cond_wait(&changed, &lock);
        }
        else
        {
            timedOut = pthread_cond_timedwait(&changed, &lock, &deadline) != 0;
        }
    }
    int result = (event != NULL && event->signalled) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
    if (result == WAIT_OBJECT_0 && !event->manualReset)
    {
        event->signalled = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
