/*
 * Stand-in for phonon.dll, the Steam Audio renderer that SpatialAudioEngine (via
 * SteamAudioInterop) spatialises its voices through, for machines without the library.
 *
 * Contexts, HRTFs and binaural effects are small heap objects with nothing to configure. Audio
 * buffers are deinterleaved: one zeroed float array per channel, reached through an array of
 * channel pointers. Instead of an HRTF the binaural apply pans the mono input between the two
 * output channels by the direction's x (right) component, with a plain equal-power pan.
 * Structs and status codes are laid out as the library's C API lays them out.
 * Exports only the functions SteamAudioInterop declares.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

typedef enum {
    IPL_STATUS_SUCCESS = 0,
    IPL_STATUS_FAILURE = 1,
    IPL_STATUS_OUTOFMEMORY = 2,
} IPLerror;

typedef struct {
    uint32_t version;
    void *logCallback;
    void *allocateCallback;
    void *freeCallback;
    int32_t simdLevel;
    int32_t flags;
} IPLContextSettings;

typedef struct {
    int32_t samplingRate;
    int32_t frameSize;
} IPLAudioSettings;

typedef struct {
    float x, y, z;
} IPLVector3;

typedef struct {
    IPLVector3 direction;
    int32_t interpolation;
    float spatialBlend;
    void *hrtf;
    float *peakDelays;
} IPLBinauralEffectParams;

typedef struct {
    int32_t numChannels;
    int32_t numSamples;
    float **data;
} IPLAudioBuffer;

/* The API major version this stand-in implements (versions are packed major << 16 | minor << 8 | patch). */
#define STEAMAUDIO_VERSION_MAJOR 4u

typedef struct { int unused; } Context;
typedef struct { int unused; } Hrtf;
typedef struct { int frameSize; } BinauralEffect;

IPLerror iplContextCreate(IPLContextSettings *settings, void **context)
{
    /* Like the library, refuse a caller built against another major version. */
    if (settings == NULL || context == NULL || (settings->version >> 16) != STEAMAUDIO_VERSION_MAJOR)
        return IPL_STATUS_FAILURE;
    *context = calloc(1, sizeof(Context));
    return *context ? IPL_STATUS_SUCCESS : IPL_STATUS_OUTOFMEMORY;
}

void iplContextRelease(void **context)
{
    if (context == NULL) return;
    free(*context);
    *context = NULL;
}

IPLerror iplHRTFCreate(void *context, IPLAudioSettings *audioSettings, void *hrtfSettings, void **hrtf)
{
    (void)hrtfSettings;
    if (context == NULL || audioSettings == NULL || hrtf == NULL)
        return IPL_STATUS_FAILURE;
    *hrtf = calloc(1, sizeof(Hrtf));
    return *hrtf ? IPL_STATUS_SUCCESS : IPL_STATUS_OUTOFMEMORY;
}

void iplHRTFRelease(void **hrtf)
{
    if (hrtf == NULL) return;
    free(*hrtf);
    *hrtf = NULL;
}

IPLerror iplBinauralEffectCreate(void *context, IPLAudioSettings *audioSettings, void *effectSettings, void **effect)
{
    (void)effectSettings;
    if (context == NULL || audioSettings == NULL || effect == NULL || audioSettings->frameSize <= 0)
        return IPL_STATUS_FAILURE;
    BinauralEffect *e = calloc(1, sizeof(BinauralEffect));
    if (e == NULL) return IPL_STATUS_OUTOFMEMORY;
    e->frameSize = audioSettings->frameSize;
    *effect = e;
    return IPL_STATUS_SUCCESS;
}

void iplBinauralEffectRelease(void **effect)
{
    if (effect == NULL) return;
    free(*effect);
    *effect = NULL;
}

void iplBinauralEffectReset(void *effect)
{
    /* A pan keeps no history between frames, so there is nothing to clear. */
    (void)effect;
}

/* Returns IPL_AUDIOEFFECTSTATE_TAILCOMPLETE (1): a pan leaves no tail. */
int32_t iplBinauralEffectApply(void *effect, IPLBinauralEffectParams *params, IPLAudioBuffer *in, IPLAudioBuffer *out)
{
    BinauralEffect *e = effect;
    if (e == NULL || params == NULL || in == NULL || out == NULL || in->numChannels < 1 || out->numChannels < 2)
        return 1;

    /* Pan position from the listener-relative direction: x = -1 is hard left, +1 hard right.
       Equal-power: the gains are cos and sin of an angle from 0 to pi/2, so L^2 + R^2 = 1. */
    IPLVector3 d = params->direction;
    float len = sqrtf(d.x * d.x + d.y * d.y + d.z * d.z);
    float pan = len > 0.0f ? d.x / len : 0.0f;
    if (pan < -1.0f) pan = -1.0f;
    if (pan > 1.0f) pan = 1.0f;
    float angle = (pan + 1.0f) * 0.25f * (float)M_PI;
    float gainL = cosf(angle), gainR = sinf(angle);

    int n = in->numSamples < out->numSamples ? in->numSamples : out->numSamples;
    if (n > e->frameSize) n = e->frameSize;
    const float *src = in->data[0];
    float *left = out->data[0], *right = out->data[1];
    for (int i = 0; i < n; i++) {
        left[i] = src[i] * gainL;
        right[i] = src[i] * gainR;
    }
    return 1;
}

IPLerror iplAudioBufferAllocate(void *context, int32_t numChannels, int32_t numSamples, IPLAudioBuffer *audioBuffer)
{
    if (context == NULL || audioBuffer == NULL || numChannels <= 0 || numSamples <= 0)
        return IPL_STATUS_FAILURE;
    float **channels = calloc((size_t)numChannels, sizeof(float *));
    if (channels == NULL) return IPL_STATUS_OUTOFMEMORY;
    for (int32_t c = 0; c < numChannels; c++) {
        channels[c] = calloc((size_t)numSamples, sizeof(float));
        if (channels[c] == NULL) {
            while (c-- > 0) free(channels[c]);
            free(channels);
            return IPL_STATUS_OUTOFMEMORY;
        }
    }
    audioBuffer->numChannels = numChannels;
    audioBuffer->numSamples = numSamples;
    audioBuffer->data = channels;
    return IPL_STATUS_SUCCESS;
}

void iplAudioBufferFree(void *context, IPLAudioBuffer *audioBuffer)
{
    (void)context;
    if (audioBuffer == NULL || audioBuffer->data == NULL) return;
    for (int32_t c = 0; c < audioBuffer->numChannels; c++)
        free(audioBuffer->data[c]);
    free(audioBuffer->data);
    audioBuffer->data = NULL;
}
