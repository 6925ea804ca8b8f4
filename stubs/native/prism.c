/*
 * Stand-in for prism.dll, the speech library the mod speaks through (SpeechManager via
 * PrismInterop), for machines without a screen reader or TTS engine.
 *
 * One backend is registered, with a short voice list. Instead of sound it writes text lines to
 * the file named by the PRISM_OUTPUT environment variable (read at each write; appended to), or
 * to stdout when that is unset:
 *   - each utterance as one line of its text;
 *   - "[stop]" when speech that is still playing is cut, by stop or by an interrupting utterance;
 *   - "[voice NAME]", "[rate R]", "[volume V]" when a setting changes what is heard next.
 * An utterance counts as playing until it is cut, since nothing here takes time.
 * Exports only the functions PrismInterop declares.
 */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

/* Result codes, numbered as the library numbers them. */
typedef enum {
    PRISM_OK = 0,
    PRISM_ERROR_NOT_INITIALIZED = 1,
    PRISM_ERROR_INVALID_PARAM = 2,
    PRISM_ERROR_NOT_IMPLEMENTED = 3,
    PRISM_ERROR_RANGE_OUT_OF_BOUNDS = 8,
    PRISM_ERROR_ALREADY_INITIALIZED = 15,
} PrismError;

/* Feature bits this backend reports (the bits SpeechManager tests, plus stop). */
#define FEATURE_SUPPORTED      (1ULL << 0)
#define FEATURE_SPEAK          (1ULL << 2)
#define FEATURE_OUTPUT         (1ULL << 5)
#define FEATURE_STOP           (1ULL << 7)
#define FEATURE_SET_VOLUME     (1ULL << 10)
#define FEATURE_SET_RATE       (1ULL << 12)
#define FEATURE_REFRESH_VOICES (1ULL << 16)
#define FEATURE_COUNT_VOICES   (1ULL << 17)
#define FEATURE_VOICE_NAME     (1ULL << 18)
#define FEATURE_GET_VOICE      (1ULL << 20)
#define FEATURE_SET_VOICE      (1ULL << 21)

/* The config struct is passed through untouched; its size matches the library's (56 bytes). */
typedef struct {
    uint8_t version;
    uint64_t reserved[6];
} PrismConfig;

typedef struct {
    size_t registered; /* backends in this context's registry */
} PrismContext;

typedef struct {
    bool initialized;
    bool playing;
    float rate;
    float volume;
    size_t voice;
} PrismBackend;

static const uint64_t kBackendId = 0x5354414E44494E31ULL;
static const char kBackendName[] = "Text Output";
static const char *const kVoices[] = { "Alto", "Baritone", "Soprano" };
#define VOICE_COUNT (sizeof kVoices / sizeof kVoices[0])

/* Speech may be sent and cut from different threads; one lock keeps lines whole and in order. */
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* Appends one line to PRISM_OUTPUT (stdout when unset). Called with g_lock held. */
static void write_line(const char *prefix, const char *text, const char *suffix)
{
    const char *path = getenv("PRISM_OUTPUT");
    FILE *f = (path && *path) ? fopen(path, "a") : stdout;
    if (!f) return;
    fprintf(f, "%s%s%s\n", prefix, text, suffix);
    if (f == stdout) fflush(f);
    else fclose(f);
}

static void write_value(const char *name, float value)
{
    char buf[64];
    snprintf(buf, sizeof buf, "[%s %.2f]", name, value);
    write_line("", buf, "");
}

/* Cuts what is playing, if anything. Called with g_lock held. */
static void cut(PrismBackend *b)
{
    if (b->playing) write_line("", "[stop]", "");
    b->playing = false;
}

PrismConfig prism_config_init(void)
{
    PrismConfig cfg;
    memset(&cfg, 0, sizeof cfg);
    cfg.version = 4;
    return cfg;
}

PrismContext *prism_init(PrismConfig *cfg)
{
    (void)cfg;
    PrismContext *ctx = calloc(1, sizeof(PrismContext));
    if (ctx) ctx->registered = 1;
    return ctx;
}

void prism_shutdown(PrismContext *ctx)
{
    free(ctx);
}

size_t prism_registry_count(PrismContext *ctx)
{
    return ctx ? ctx->registered : 0;
}

uint64_t prism_registry_id_at(PrismContext *ctx, size_t index)
{
    return (ctx && index < ctx->registered) ? kBackendId : 0;
}

bool prism_registry_exists(PrismContext *ctx, uint64_t id)
{
    return ctx && id == kBackendId;
}

const char *prism_registry_name(PrismContext *ctx, uint64_t id)
{
    return prism_registry_exists(ctx, id) ? kBackendName : NULL;
}

PrismBackend *prism_registry_create(PrismContext *ctx, uint64_t id)
{
    if (!prism_registry_exists(ctx, id)) return NULL;
    PrismBackend *b = calloc(1, sizeof(PrismBackend));
    if (!b) return NULL;
    b->rate = 0.5f;
    b->volume = 1.0f;
    b->voice = 0;
    return b;
}

/* The best backend is the highest-priority one; here the only one. */
PrismBackend *prism_registry_create_best(PrismContext *ctx)
{
    return prism_registry_create(ctx, kBackendId);
}

void prism_backend_free(PrismBackend *backend)
{
    free(backend);
}

const char *prism_backend_name(PrismBackend *backend)
{
    return backend ? kBackendName : NULL;
}

uint64_t prism_backend_get_features(PrismBackend *backend)
{
    if (!backend) return 0;
    return FEATURE_SUPPORTED | FEATURE_SPEAK | FEATURE_OUTPUT | FEATURE_STOP | FEATURE_SET_VOLUME |
           FEATURE_SET_RATE | FEATURE_REFRESH_VOICES | FEATURE_COUNT_VOICES | FEATURE_VOICE_NAME |
           FEATURE_GET_VOICE | FEATURE_SET_VOICE;
}

PrismError prism_backend_initialize(PrismBackend *backend)
{
    if (!backend) return PRISM_ERROR_INVALID_PARAM;
    pthread_mutex_lock(&g_lock);
    PrismError err = backend->initialized ? PRISM_ERROR_ALREADY_INITIALIZED : PRISM_OK;
    backend->initialized = true;
    pthread_mutex_unlock(&g_lock);
    return err;
}

PrismError prism_backend_speak(PrismBackend *backend, const char *text, bool interrupt)
{
    if (!backend || !text) return PRISM_ERROR_INVALID_PARAM;
    pthread_mutex_lock(&g_lock);
    PrismError err = PRISM_ERROR_NOT_INITIALIZED;
    if (backend->initialized)
    {
        /* An interrupting utterance cuts what is playing; a queued one follows it. */
        if (interrupt) cut(backend);
        write_line("", text, "");
        backend->playing = true;
        err = PRISM_OK;
    }
    pthread_mutex_unlock(&g_lock);
    return err;
}

/* Output is speech (and braille, which is not here). */
PrismError prism_backend_output(PrismBackend *backend, const char *text, bool interrupt)
{
    return prism_backend_speak(backend, text, interrupt);
}

PrismError prism_backend_stop(PrismBackend *backend)
{
    if (!backend) return PRISM_ERROR_INVALID_PARAM;
    pthread_mutex_lock(&g_lock);
    PrismError err = PRISM_ERROR_NOT_INITIALIZED;
    if (backend->initialized)
    {
        cut(backend);
        err = PRISM_OK;
    }
    pthread_mutex_unlock(&g_lock);
    return err;
}

/* Rate and volume are fractions 0..1 of the engine's range. */
static PrismError set_fraction(PrismBackend *backend, float *slot, const char *name, float value)
{
    if (!backend) return PRISM_ERROR_INVALID_PARAM;
    if (!(value >= 0.0f && value <= 1.0f)) return PRISM_ERROR_RANGE_OUT_OF_BOUNDS;
    pthread_mutex_lock(&g_lock);
    PrismError err = PRISM_ERROR_NOT_INITIALIZED;
    if (backend->initialized)
    {
        if (*slot != value) write_value(name, value);
        *slot = value;
        err = PRISM_OK;
    }
    pthread_mutex_unlock(&g_lock);
    return err;
}

PrismError prism_backend_set_volume(PrismBackend *backend, float volume)
{
    return set_fraction(backend, backend ? &backend->volume : NULL, "volume", volume);
}

PrismError prism_backend_set_rate(PrismBackend *backend, float rate)
{
    return set_fraction(backend, backend ? &backend->rate : NULL, "rate", rate);
}

/* The voice list is fixed, so a refresh finds it unchanged. */
PrismError prism_backend_refresh_voices(PrismBackend *backend)
{
    if (!backend) return PRISM_ERROR_INVALID_PARAM;
    return backend->initialized ? PRISM_OK : PRISM_ERROR_NOT_INITIALIZED;
}

PrismError prism_backend_count_voices(PrismBackend *backend, size_t *out_count)
{
    if (!backend || !out_count) return PRISM_ERROR_INVALID_PARAM;
    if (!backend->initialized) return PRISM_ERROR_NOT_INITIALIZED;
    *out_count = VOICE_COUNT;
    return PRISM_OK;
}

PrismError prism_backend_get_voice_name(PrismBackend *backend, size_t voice_id, const char **out_name)
{
    if (!backend || !out_name) return PRISM_ERROR_INVALID_PARAM;
    if (!backend->initialized) return PRISM_ERROR_NOT_INITIALIZED;
    if (voice_id >= VOICE_COUNT) return PRISM_ERROR_RANGE_OUT_OF_BOUNDS;
    *out_name = kVoices[voice_id];
    return PRISM_OK;
}

PrismError prism_backend_set_voice(PrismBackend *backend, size_t voice_id)
{
    if (!backend) return PRISM_ERROR_INVALID_PARAM;
    if (voice_id >= VOICE_COUNT) return PRISM_ERROR_RANGE_OUT_OF_BOUNDS;
    pthread_mutex_lock(&g_lock);
    PrismError err = PRISM_ERROR_NOT_INITIALIZED;
    if (backend->initialized)
    {
        if (backend->voice != voice_id) write_line("[voice ", kVoices[voice_id], "]");
        backend->voice = voice_id;
        err = PRISM_OK;
    }
    pthread_mutex_unlock(&g_lock);
    return err;
}

PrismError prism_backend_get_voice(PrismBackend *backend, size_t *out_voice_id)
{
    if (!backend || !out_voice_id) return PRISM_ERROR_INVALID_PARAM;
    if (!backend->initialized) return PRISM_ERROR_NOT_INITIALIZED;
    *out_voice_id = backend->voice;
    return PRISM_OK;
}

const char *prism_error_string(PrismError error)
{
    switch (error)
    {
    case PRISM_OK: return "ok";
    case PRISM_ERROR_NOT_INITIALIZED: return "backend not initialized";
    case PRISM_ERROR_INVALID_PARAM: return "invalid parameter";
    case PRISM_ERROR_NOT_IMPLEMENTED: return "not implemented";
    case PRISM_ERROR_RANGE_OUT_OF_BOUNDS: return "value out of range";
    case PRISM_ERROR_ALREADY_INITIALIZED: return "backend already initialized";
    }
    return "unknown error";
}
