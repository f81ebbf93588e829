/* Stand-in for the three kernel32 calls that the Notification plugin makes, OpenEvent,
 * SetEvent and CloseHandle, over POSIX named semaphores called "/" + the event's name. */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>

/* Opens only a semaphore that another process created; 0 where there is none. */
void *OpenEvent(unsigned int access, int inherit, const char *name)
{
    char semName[256];
    sem_t *sem;

    snprintf(semName, sizeof semName, "/%s", name);
    sem = sem_open(semName, 0);
    return sem == SEM_FAILED ? 0 : sem;
}

int SetEvent(void *handle)
{
    return sem_post((sem_t *)handle) == 0;
}

int CloseHandle(void *handle)
{
    return sem_close((sem_t *)handle) == 0;
}
