/* Stand-in for powrprof.dll, the Windows power notification API, on Linux. A registered
 * callback hears of a suspend when the process gets SIGUSR1 and of a resume when it gets SIGUSR2
 * (kill -USR1 PID, kill -USR2 PID). The signal handler only writes to a pipe; a thread of this
 * library reads it and calls the callbacks. */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define PBT_APMSUSPEND 0x0004u
#define PBT_APMRESUMEAUTOMATIC 0x0012u
#define MAX_REGISTRATIONS 64

typedef uint32_t (*notify_callback)(void *context, uint32_t type, void *setting);

typedef struct
{
    notify_callback callback;
    void *context;
} subscribe_parameters;

static subscribe_parameters *registrations[MAX_REGISTRATIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int signal_pipe[2] = {-1, -1};

static void on_signal(int signo)
{
    unsigned char event = signo == SIGUSR1 ? 'S' : 'R';
    ssize_t written = write(signal_pipe[1], &event, 1);
    (void)written;
}

static void *deliver(void *unused)
{
    unsigned char event;
    (void)unused;
    while (read(signal_pipe[0], &event, 1) == 1)
    {
        uint32_t type = event == 'S' ? PBT_APMSUSPEND : PBT_APMRESUMEAUTOMATIC;
        subscribe_parameters copy[MAX_REGISTRATIONS];
        int count = 0;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_REGISTRATIONS; i++)
        {
            if (registrations[i] != NULL)
            {
                copy[count++] = *registrations[i];
            }
        }
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < count; i++)
        {
            copy[i].callback(copy[i].context, type, NULL);
        }
    }
    return NULL;
}

/* Starts the delivering thread and installs the handlers, once. */
static int start_once(void)
{
    if (signal_pipe[0] != -1)
    {
        return 0;
    }
    pthread_t thread;
    struct sigaction action;
    if (pipe(signal_pipe) != 0)
    {
        return -1;
    }
    if (pthread_create(&thread, NULL, deliver, NULL) != 0)
    {
        return -1;
    }
    pthread_detach(thread);
    memset(&action, 0, sizeof action);
    action.sa_handler = on_signal;
    action.sa_flags = SA_RESTART;
    sigemptyset(&action.sa_mask);
    sigaction(SIGUSR1, &action, NULL);
    sigaction(SIGUSR2, &action, NULL);
    return 0;
}

/* flags must be DEVICE_NOTIFY_CALLBACK (2); the recipient is the callback and its context. The
 * handle is the registration's slot. Answers 0 on success, a Windows error code otherwise. */
uint32_t PowerRegisterSuspendResumeNotification(uint32_t flags, void *recipient, void **registrationHandle)
{
    uint32_t status = 87; /* ERROR_INVALID_PARAMETER */
    *registrationHandle = NULL;
    if (flags != 2 || recipient == NULL)
    {
        return status;
    }
    pthread_mutex_lock(&lock);
    if (start_once() != 0)
    {
        status = 8; /* ERROR_NOT_ENOUGH_MEMORY */
    }
    else
    {
        status = 8;
        for (int i = 0; i < MAX_REGISTRATIONS; i++)
        {
            if (registrations[i] == NULL)
            {
                registrations[i] = (subscribe_parameters *)recipient;
                *registrationHandle = &registrations[i];
                status = 0;
                break;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return status;
}

uint32_t PowerUnregisterSuspendResumeNotification(void *registrationHandle)
{
    subscribe_parameters **slot = (subscribe_parameters **)registrationHandle;
    if (slot < registrations || slot >= registrations + MAX_REGISTRATIONS)
    {
        return 6; /* ERROR_INVALID_HANDLE */
    }
    pthread_mutex_lock(&lock);
    *slot = NULL;
    pthread_mutex_unlock(&lock);
    return 0;
}
