/* Stand-in for the Windows multimedia timer (winmm.dll), loaded by Mono as libwinmm.so:
 * timeSetEvent calls the callback from its own thread every `delay` ms until timeKillEvent. */
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

typedef void (*TimeProc)(int id, int msg, int user, int param1, int param2);
typedef struct { int periodMin, periodMax; } TimerCaps;

struct timer { volatile int alive; int id, delay, user; TimeProc proc; struct timer *next; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct timer *timers;
static int last_id;

static void add_ms(struct timespec *t, long ms)
{
    t->tv_nsec += ms * 1000000L;
    t->tv_sec += t->tv_nsec / 1000000000L;
    t->tv_nsec %= 1000000000L;
}

/* Each callback runs on a thread of its own that ends with it: a thread that called into managed
 * code stays known to Mono, which waits for it at exit, while on Windows the timer's thread never
 * holds up the process. */
static void *call(void *arg)
{
    struct timer *t = arg;
    t->proc(t->id, 0, t->user, 0, 0);
    return NULL;
}

static void *run(void *arg)
{
    struct timer *t = arg;
    struct timespec next, now;
    pthread_t th;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (t->alive) {
        add_ms(&next, t->delay);
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        if (t->alive && pthread_create(&th, NULL, call, t) == 0)
            pthread_join(th, NULL);
        /* A late callback restarts the schedule rather than firing to catch up. */
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (now.tv_sec > next.tv_sec + 1)
            next = now;
    }
    free(t);
    return NULL;
}

int timeSetEvent(int delay, int resolution, TimeProc proc, int user, int mode)
{
    pthread_t th;
    struct timer *t = calloc(1, sizeof *t);
    if (!t || delay <= 0)
        return free(t), 0;
    t->alive = 1;
    t->delay = delay;
    t->user = user;
    t->proc = proc;
    pthread_mutex_lock(&lock);
    t->id = ++last_id;
    t->next = timers;
    timers = t;
    pthread_mutex_unlock(&lock);
    if (pthread_create(&th, NULL, run, t) != 0)
        return 0;
    pthread_detach(th);
    return t->id;
}

int timeKillEvent(int id)
{
    struct timer **p;
    pthread_mutex_lock(&lock);
    for (p = &timers; *p; p = &(*p)->next)
        if ((*p)->id == id) {
            (*p)->alive = 0;
            *p = (*p)->next;
            pthread_mutex_unlock(&lock);
            return 0;
        }
    pthread_mutex_unlock(&lock);
    return 97; /* MMSYSERR_INVALPARAM */
}

int timeGetDevCaps(TimerCaps *caps, int size)
{
    caps->periodMin = 1;
    caps->periodMax = 1000000;
    return 0;
}
