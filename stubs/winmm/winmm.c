/*
 * winmm.c - a stand-in for the Windows sound device library (winmm.dll),
 * used when the program runs under Mono on Linux. It sounds nothing.
 *
 * It has the waveOut functions that NAudio's WaveOutEvent and WaveOut helpers
 * call, and one device, "Stand-in Sound Device". A thread per open device
 * "plays" the buffers given to waveOutWrite one after another in real time
 * (bytes / average bytes per second of the format given at open), then clears
 * WHDR_INQUEUE and sets WHDR_DONE in the header, which NAudio polls, and sets
 * the CALLBACK_EVENT event, if any, through Mono (see mono_set_event).
 * If the environment variable WINMM_OUT names a file, each buffer's PCM bytes
 * are appended to it at the moment that buffer has been played.
 *
 * Build: make -C stubs/winmm.  Use: LD_LIBRARY_PATH=<this directory> mono ...
 * (Mono maps DllImport "winmm.dll" to libwinmm.so on the library path.)
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t MMRESULT;
enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5,
       MMSYSERR_NOMEM = 7, MMSYSERR_INVALPARAM = 11, WAVERR_STILLPLAYING = 33,
       WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 0x01, WHDR_PREPARED = 0x02, WHDR_INQUEUE = 0x10 };
enum { CALLBACK_TYPEMASK = 0x70000, CALLBACK_EVENT = 0x50000 };
enum { TIME_MS = 1, TIME_BYTES = 4 };

#pragma pack(push, 2)
typedef struct {                  /* WAVEFORMATEX, as NAudio's WaveFormat */
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr {          /* WAVEHDR, as NAudio's WaveHeader (64-bit) */
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;       /* "reserved for the driver": chains the queue */
    uintptr_t reserved;
} WAVEHDR;

typedef struct { uint32_t wType, value, pad; } MMTIME;

#define DEV_MAGIC 0x57494e4du
#define NOT_BEGUN INT64_MIN
typedef struct {
    uint32_t magic, bytes_per_sec, volume;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *head, *tail;         /* queued buffers, in playing order */
    int64_t left_ns;              /* playing time left of head, or NOT_BEGUN */
    int64_t t0;                   /* when the clock last ran on; 0 = stopped */
    unsigned gen;                 /* bumped when the head is taken away */
    uint64_t played;              /* bytes played since open or reset */
    int paused, quit;
    FILE *out;
    void *event;                  /* CALLBACK_EVENT handle: a Mono wait handle */
} Device;

static uint32_t lone_volume = 0xFFFFFFFFu;

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
}

static int64_t play_ns(Device *d, WAVEHDR *h)
{
    return (int64_t)h->dwBufferLength * 1000000000 / d->bytes_per_sec;
}

static Device *dev_of(void *hwo)
{
    Device *d = hwo;
    return d && d->magic == DEV_MAGIC ? d : NULL;
}

static void settle(Device *d)     /* charge the time run since t0 to the head */
{
    if (!d->t0) return;
    int64_t n = now_ns();
    d->left_ns -= n - d->t0;
    d->t0 = n;
}

static void finish(Device *d)     /* head leaves the queue, done; lock held */
{
    WAVEHDR *h = d->head;
    d->head = h->lpNext;
    if (!d->head) d->tail = NULL;
    h->lpNext = NULL;
    d->left_ns = NOT_BEGUN;
    d->t0 = 0;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

/* The event handle NAudio passes is a Mono wait handle, which only Mono can
 * set. WaveOutEvent waits on it with a timeout and then polls the flags, so
 * it works unsignalled, but then it refills late and playback lags behind
 * real time. So, inside Mono, the player joins the runtime for a moment and
 * sets the event with Mono's own NativeEventCalls.SetEvent_internal. It does
 * not stay joined: Mono would then wait for it at exit. */
typedef void *(*fn)();
static fn mono_fn(const char *name) { fn f; *(void **)&f = dlsym(RTLD_DEFAULT, name); return f; }

static void mono_set_event(void *ev)
{
    static void *set_event;
    fn root = mono_fn("mono_get_root_domain"), attach = mono_fn("mono_thread_attach"),
       detach = mono_fn("mono_thread_detach"), invoke = mono_fn("mono_runtime_invoke");
    if (!root || !attach || !detach || !invoke || !root()) return;
    void *thread = attach(root()), *args[1] = { &ev }, *exc = NULL;
    if (!set_event) {
        void *k = mono_fn("mono_class_from_name")(mono_fn("mono_get_corlib")(),
                                                   "System.Threading", "NativeEventCalls");
        set_event = k ? mono_fn("mono_class_get_method_from_name")(k, "SetEvent_internal", 1) : NULL;
    }
    if (set_event) invoke(set_event, NULL, args, &exc);
    detach(thread);
}

/* One per open device. It owns the device and frees it when told to quit,
 * so that waveOutClose never waits on it. */
static void *player(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        WAVEHDR *h = d->head;
        if (d->paused || !h) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        if (d->left_ns == NOT_BEGUN) d->left_ns = play_ns(d, h);
        unsigned gen = d->gen;
        d->t0 = now_ns();
        int64_t end = d->t0 + d->left_ns;
        struct timespec ts = { end / 1000000000, end % 1000000000 };
        pthread_cond_timedwait(&d->wake, &d->lock, &ts);
        settle(d);
        d->t0 = 0;
        if (gen != d->gen || d->left_ns > 0) continue;
        if (d->out) { fwrite(h->lpData, 1, h->dwBufferLength, d->out); fflush(d->out); }
        d->played += h->dwBufferLength;
        finish(d);
        if (d->event) {
            pthread_mutex_unlock(&d->lock);
            mono_set_event(d->event);
            pthread_mutex_lock(&d->lock);
        }
    }
    pthread_mutex_unlock(&d->lock);
    if (d->out) fclose(d->out);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return NULL;
}

static int good_id(intptr_t id) { return id == 0 || id == -1 || id == (intptr_t)0xFFFFFFFFu; }

uint32_t waveOutGetNumDevs(void) { return 1; }

/* NAudio binds "waveOutGetDevCaps" with CharSet.Auto. Mono on Linux finds the
 * plain name and marshals WaveOutCapabilities (a WAVEOUTCAPS2) with 1-byte
 * chars: 100 bytes. Sizes 84 and 132 are the UTF-16 layouts. */
MMRESULT waveOutGetDevCaps(intptr_t id, unsigned char *caps, uint32_t size)
{
    static const char name[] = "Stand-in Sound Device";
    uint32_t rest[3] = { 0xFFF, 2, 0x0C };  /* formats; 2 channels; volume, L/R */
    size_t wide = size == 84 || size == 132, i;
    if (!good_id(id)) return MMSYSERR_BADDEVICEID;
    if (!caps || size < 8 + 32 * (1 + wide) + sizeof rest) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    caps[0] = caps[2] = caps[5] = 1;     /* wMid, wPid, driver version 1.0 */
    for (i = 0; name[i]; i++) caps[8 + (i << wide)] = (unsigned char)name[i];
    memcpy(caps + 8 + 32 * (1 + wide), rest, sizeof rest);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutOpen(void **phwo, intptr_t id, const WAVEFORMATEX *fmt,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)instance;
    if (!good_id(id)) return MMSYSERR_BADDEVICEID;
    if (!phwo || !fmt || !fmt->nAvgBytesPerSec) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->magic = DEV_MAGIC;
    d->bytes_per_sec = fmt->nAvgBytesPerSec;
    d->volume = 0xFFFFFFFFu;
    d->left_ns = NOT_BEGUN;
    if ((flags & CALLBACK_TYPEMASK) == CALLBACK_EVENT) d->event = (void *)callback;
    const char *path = getenv("WINMM_OUT");
    if (path && *path) d->out = fopen(path, "ab");
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &ca);
    pthread_mutex_init(&d->lock, NULL);
    pthread_t thread;
    if (pthread_create(&thread, NULL, player, d)) {
        if (d->out) fclose(d->out);
        free(d);
        return MMSYSERR_NOMEM;
    }
    pthread_detach(thread);
    *phwo = d;
    return MMSYSERR_NOERROR;
}

static MMRESULT locked(void *hwo, void (*op)(Device *))
{
    Device *d = dev_of(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    op(d);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static void reset(Device *d) { while (d->head) finish(d); d->gen++; d->played = 0; }
static void pause_(Device *d) { settle(d); d->t0 = 0; d->paused = 1; }
static void restart(Device *d) { d->paused = 0; }
static void quit(Device *d) { reset(d); d->quit = 1; d->magic = 0; }

MMRESULT waveOutReset(void *hwo) { return locked(hwo, reset); }
MMRESULT waveOutPause(void *hwo) { return locked(hwo, pause_); }
MMRESULT waveOutRestart(void *hwo) { return locked(hwo, restart); }
MMRESULT waveOutClose(void *hwo) { return locked(hwo, quit); }

MMRESULT waveOutPrepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
    if (!dev_of(hwo)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
    Device *d = dev_of(hwo);
    MMRESULT r = MMSYSERR_NOERROR;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    if (h->dwFlags & WHDR_INQUEUE) {  /* still queued: drop it, its memory may go */
        WAVEHDR **p = &d->head, *prev = NULL;
        while (*p && *p != h) { prev = *p; p = &(*p)->lpNext; }
        if (*p == d->head) { d->left_ns = NOT_BEGUN; d->t0 = 0; d->gen++; }
        if (*p) *p = h->lpNext;
        if (d->tail == h) d->tail = prev;
        r = WAVERR_STILLPLAYING;
    }
    h->dwFlags &= ~(WHDR_PREPARED | WHDR_INQUEUE);
    pthread_mutex_unlock(&d->lock);
    return r;
}

MMRESULT waveOutWrite(void *hwo, WAVEHDR *h, uint32_t size)
{
    Device *d = dev_of(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutGetPosition(void *hwo, MMTIME *t, uint32_t size)
{
    Device *d = dev_of(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t || size < 8) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint64_t bytes = d->played;
    if (d->head && d->left_ns != NOT_BEGUN) {
        int64_t left = d->left_ns - (d->t0 ? now_ns() - d->t0 : 0);
        bytes += (uint64_t)(play_ns(d, d->head) - (left > 0 ? left : 0)) * d->bytes_per_sec / 1000000000;
    }
    pthread_mutex_unlock(&d->lock);
    if (t->wType == TIME_MS) t->value = (uint32_t)(bytes * 1000 / d->bytes_per_sec);
    else { t->wType = TIME_BYTES; t->value = (uint32_t)bytes; }
    return MMSYSERR_NOERROR;
}

/* Volume is only kept: per device, or one value when given no open device. */
static uint32_t *volume_of(void *hwo) { Device *d = dev_of(hwo); return d ? &d->volume : &lone_volume; }

MMRESULT waveOutGetVolume(void *hwo, uint32_t *vol)
{
    if (!vol) return MMSYSERR_INVALPARAM;
    *vol = *volume_of(hwo);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutSetVolume(void *hwo, uint32_t vol) { *volume_of(hwo) = vol; return MMSYSERR_NOERROR; }
