// Stand-in for the Windows audio device (winmm.dll waveOut*): each opened stream writes the PCM it is given to a WAV file in the folder named by env DIAVOLO_AUDIO_OUT.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

enum { NOERROR = 0, BADDEVICEID = 2, INVALHANDLE = 5, INVALPARAM = 11, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16, WAVE_FORMAT_QUERY = 1 };
#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t align, bits, extra; } Format;
#pragma pack(pop)
typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } Header;
typedef struct { uint32_t type, value, reserved; } Position; /* MMTIME: type, then an 8-byte union */
/* queue: written buffers not yet done, chained through their next field; played: bytes played since open or reset; finished: bytes of the buffers done since then */
typedef struct Stream { struct Stream *next; Format format; FILE *file; uint32_t bytes; int paused; Header *queue; double played; uint32_t queued, finished; } Stream;

static Stream *streams;
static unsigned opened;

static Stream *find(void *handle) { for (Stream *s = streams; s; s = s->next) if (s == handle) return s; return NULL; }
static void put16(FILE *f, uint32_t v) { fputc(v & 255, f); fputc(v >> 8 & 255, f); }
static void put32(FILE *f, uint32_t v) { put16(f, v & 65535); put16(f, v >> 16); }
static void sizes(Stream *s) {
    fseek(s->file, 4, SEEK_SET); put32(s->file, 36 + s->bytes);
    fseek(s->file, 40, SEEK_SET); put32(s->file, s->bytes);
    fseek(s->file, 0, SEEK_END); fflush(s->file);
}

uint32_t waveOutOpen(void **device, uint32_t id, const Format *f, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    if (!f) return INVALPARAM;
    if (id != 0xFFFFFFFFu && id != 0) return BADDEVICEID;
    if (f->tag != 1 || !f->channels || !f->rate || (f->bits != 8 && f->bits != 16) || f->align != f->channels * f->bits / 8 || f->bytesPerSecond != f->rate * f->align) return BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return NOERROR;
    if (!device) return INVALPARAM;
    Stream *s = calloc(1, sizeof *s);
    if (!s) return INVALPARAM;
    s->format = *f;
    const char *dir = getenv("DIAVOLO_AUDIO_OUT");
    if (dir && *dir) {
        char path[4096];
        mkdir(dir, 0777);
        snprintf(path, sizeof path, "%s/wave-%04u.wav", dir, ++opened);
        if ((s->file = fopen(path, "wb"))) {
            fwrite("RIFF\0\0\0\0WAVEfmt ", 1, 16, s->file);
            put32(s->file, 16); put16(s->file, 1); put16(s->file, f->channels); put32(s->file, f->rate);
            put32(s->file, f->bytesPerSecond); put16(s->file, f->align); put16(s->file, f->bits);
            fwrite("data\0\0\0\0", 1, 8, s->file);
            sizes(s);
        }
    }
    s->next = streams; streams = s; *device = s;
    return NOERROR;
}

uint32_t waveOutPrepareHeader(void *device, Header *h, uint32_t size) {
    if (!find(device)) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    h->flags = (h->flags | WHDR_PREPARED) & ~WHDR_DONE;
    return NOERROR;
}

uint32_t waveOutWrite(void *device, Header *h, uint32_t size) {
    Stream *s = find(device);
    if (!s) return INVALHANDLE;
    if (!h || size < sizeof *h || (h->length && !h->data)) return INVALPARAM;
    if (!(h->flags & WHDR_PREPARED)) return UNPREPARED;
    if (s->file && h->length) { fwrite(h->data, 1, h->length, s->file); }
    s->bytes += h->length;
    if (s->file) sizes(s);
    h->flags = (h->flags | WHDR_INQUEUE) & ~WHDR_DONE;
    h->next = NULL;
    if (!s->queue) s->queue = h;
    else { Header *last = s->queue; while (last->next) last = last->next; last->next = h; }
    s->queued += h->length;
    return NOERROR;
}

/* Marks the queued buffers that have played up to their end as done and takes them off the queue. */
static void retire(Stream *s) {
    while (s->queue && s->finished + s->queue->length <= s->played) {
        Header *h = s->queue; s->queue = h->next;
        s->finished += h->length;
        h->flags = (h->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    }
}

/* The device's clock, advanced by the start program each engine frame: every stream that is not paused plays what it has queued for that many seconds. */
void StandInAdvanceAudio(double seconds) {
    for (Stream *s = streams; s; s = s->next)
        if (!s->paused && seconds > 0) {
            s->played += seconds * s->format.bytesPerSecond;
            if (s->played > s->queued) s->played = s->queued;
            retire(s);
        }
}

uint32_t waveOutGetPosition(void *device, Position *p, uint32_t size) {
    Stream *s = find(device);
    if (!s) return INVALHANDLE;
    if (!p || size < sizeof *p) return INVALPARAM;
    uint32_t played = (uint32_t)s->played / s->format.align * s->format.align;
    if (p->type == 2) p->value = played / s->format.align;
    else if (p->type == 1) p->value = (uint32_t)((uint64_t)played * 1000 / s->format.bytesPerSecond);
    else { p->type = 4; p->value = played; }
    return NOERROR;
}

uint32_t waveOutPause(void *device) { Stream *s = find(device); if (!s) return INVALHANDLE; s->paused = 1; return NOERROR; }
uint32_t waveOutRestart(void *device) { Stream *s = find(device); if (!s) return INVALHANDLE; s->paused = 0; return NOERROR; }
/* Stops: the pending buffers are done and the position starts again from zero. */
uint32_t waveOutReset(void *device) {
    Stream *s = find(device);
    if (!s) return INVALHANDLE;
    s->played = s->queued; retire(s);
    s->played = s->queued = s->finished = 0; s->paused = 0;
    return NOERROR;
}

uint32_t waveOutUnprepareHeader(void *device, Header *h, uint32_t size) {
    if (!find(device)) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    if (h->flags & WHDR_INQUEUE) return STILLPLAYING;
    h->flags &= ~WHDR_PREPARED;
    return NOERROR;
}

uint32_t waveOutClose(void *device) {
    for (Stream **p = &streams; *p; p = &(*p)->next)
        if (*p == device) {
            Stream *s = *p; *p = s->next;
            if (s->file) fclose(s->file);
            free(s);
            return NOERROR;
        }
    return INVALHANDLE;
}
