/* Stand-in for the Windows multimedia timer (winmm.dll), loaded by Mono as libwinmm.so:
 * timeSetEvent calls the callback from its own thread every `delay` ms until timeKillEvent. */
#define _GNU_SOURCE
#include <dlfcn.h>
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

/* On Windows the timer's thread is not the runtime's and never holds up the process's exit.
 * Mono keeps a thread that called into managed code and waits for it at exit, so once attached
 * the thread asks Mono, through its embedding API, to leave it alone; near exit it stops. */
static int (*shutting_down)(void);

static int not_managed(void *thread)
{
    return 0;
}

static void release_from_runtime(void)
{
    void *(*root)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void (*set_domain)(void *, int) = (void (*)(void *, int))dlsym(RTLD_DEFAULT, "mono_domain_set");
    void *(*current)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_thread_current");
    void (*manage)(void *, int (*)(void *)) = (void (*)(void *, int (*)(void *)))dlsym(RTLD_DEFAULT, "mono_thread_set_manage_callback");
    void *(*enter)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_threads_enter_gc_unsafe_region");
    void (*leave)(void *, void *) = (void (*)(void *, void *))dlsym(RTLD_DEFAULT, "mono_threads_exit_gc_unsafe_region");
    void *stackdata, *cookie;

    shutting_down = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    if (!root || !set_domain || !current || !manage || !enter || !leave)
        return;
    cookie = enter(&stackdata);
    set_domain(root(), 0);
    manage(current(), not_managed);
    leave(cookie, &stackdata);
}

static void *run(void *arg)
{
    struct timer *t = arg;
    struct timespec next, now;
    int calls = 0;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (t->alive && !(shutting_down && shutting_down())) {
        add_ms(&next, t->delay);
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        if (t->alive) {
            t->proc(t->id, 0, t->user, 0, 0);
            if (calls++ == 0)
                release_from_runtime();
        }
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
