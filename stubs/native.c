/* Stand-in for the Windows and C runtime exports that the module calls (kernel32.dll and
   msvcr90.dll), built into libnahpstub.so; the library's .dll.config sends the imports here.
   The module keeps what new returns in 32-bit ints, so new maps its memory below 2 GiB. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/time.h>
#include <time.h>

#ifndef MAP_32BIT
#define MAP_32BIT 0
#endif

/* operator new / delete: a mapping of its own, its length kept in the 16 bytes before the block. */
void *nahp_new(unsigned int size)
{
    size_t length = (size_t)size + 16;
    char *block = mmap((void *)0x10000000, length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    if (block == MAP_FAILED)
        return NULL;
    if ((uintptr_t)block + length > 0x80000000u) {
        munmap(block, length);
        return NULL;
    }
    *(size_t *)block = length;
    return block + 16;
}

void nahp_delete(void *p)
{
    if (p)
        munmap((char *)p - 16, *(size_t *)((char *)p - 16));
}

/* The module registers no native exit work; what the C runtime would do at exit is flush. */
void _cexit(void)
{
    fflush(NULL);
}

void _invalid_parameter_noinfo(void)
{
    fprintf(stderr, "invalid parameter passed to a C runtime function\n");
    abort();
}

/* A critical section keeps a recursive mutex's address in its first bytes. */
void InitializeCriticalSection(pthread_mutex_t **cs)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    *cs = malloc(sizeof(pthread_mutex_t));
    pthread_mutex_init(*cs, &attr);
    pthread_mutexattr_destroy(&attr);
}

void EnterCriticalSection(pthread_mutex_t **cs) { pthread_mutex_lock(*cs); }

void LeaveCriticalSection(pthread_mutex_t **cs) { pthread_mutex_unlock(*cs); }

void DeleteCriticalSection(pthread_mutex_t **cs)
{
    pthread_mutex_destroy(*cs);
    free(*cs);
    *cs = NULL;
}

/* Events: manual or auto reset, the handle being the event itself. */
typedef struct {
    pthread_mutex_t mutex;
    pthread_cond_t cond;
    int manualReset;
    int signaled;
} event_t;

void *CreateEventA(void *attributes, int manualReset, int initialState, const char *name)
{
    event_t *e = malloc(sizeof(event_t));
    pthread_mutex_init(&e->mutex, NULL);
    pthread_cond_init(&e->cond, NULL);
    e->manualReset = manualReset;
    e->signaled = initialState;
    return e;
}

int SetEvent(event_t *e)
{
    pthread_mutex_lock(&e->mutex);
    e->signaled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->mutex);
    return 1;
}

/* WAIT_OBJECT_0 (0) when signalled, WAIT_TIMEOUT (258) when the milliseconds pass first. */
unsigned int WaitForSingleObject(event_t *e, unsigned int milliseconds)
{
    struct timespec deadline;
    int signaled;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&e->mutex);
    while (!e->signaled && (milliseconds == 0xFFFFFFFFu ? pthread_cond_wait(&e->cond, &e->mutex) : pthread_cond_timedwait(&e->cond, &e->mutex, &deadline)) == 0)
        ;
    signaled = e->signaled;
    if (signaled && !e->manualReset)
        e->signaled = 0;
    pthread_mutex_unlock(&e->mutex);
    return signaled ? 0u : 258u;
}

int CloseHandle(event_t *e)
{
    pthread_cond_destroy(&e->cond);
    pthread_mutex_destroy(&e->mutex);
    free(e);
    return 1;
}

void GetLocalTime(uint16_t *systemTime)
{
    struct timeval now;
    struct tm local;
    gettimeofday(&now, NULL);
    localtime_r(&now.tv_sec, &local);
    systemTime[0] = local.tm_year + 1900;
    systemTime[1] = local.tm_mon + 1;
    systemTime[2] = local.tm_wday;
    systemTime[3] = local.tm_mday;
    systemTime[4] = local.tm_hour;
    systemTime[5] = local.tm_min;
    systemTime[6] = local.tm_sec;
    systemTime[7] = now.tv_usec / 1000;
}
