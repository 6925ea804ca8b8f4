/*
 * Stand-in for winmm.dll, the Windows waveOut audio device API that NAudio's WaveOutEvent plays
 * SpatialAudioEngine's mix through, for machines without Windows audio.
 *
 * The device takes each buffer as it is written and marks it done (WHDR_DONE set, WHDR_INQUEUE
 * clear), as a real device does once a buffer has played. WaveOutEvent opens the device with
 * CALLBACK_EVENT and the handle of a .NET AutoResetEvent; off Windows that handle is the
 * runtime's own and no native code can signal it, so the device leaves it alone. WaveOutEvent
 * waits on it with a timeout of its latency and refills every done buffer on each wake, so its
 * own timeout paces playback at about real time.
 * Nothing is sounded. Exports only the waveOut functions WaveOutEvent calls on
 * Init, Play, Pause, Stop and Dispose.
 */
#include <stdint.h>
#include <stdlib.h>

typedef uint32_t MMRESULT;

#define MMSYSERR_NOERROR     0u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_NOMEM       7u
#define MMSYSERR_INVALPARAM  11u
#define WAVERR_BADFORMAT     32u
#define WAVERR_UNPREPARED    34u

#define WAVE_FORMAT_PCM        1u
#define WAVE_FORMAT_IEEE_FLOAT 3u

#define WHDR_DONE     0x01u
#define WHDR_PREPARED 0x02u
#define WHDR_INQUEUE  0x10u

/* Laid out as the Windows headers lay them out (WAVEFORMATEX is packed to 1 byte there). */
#pragma pack(push, 1)
typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr_tag {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

/* An open device: the handle the caller gets back. It keeps no state, since nothing is held. */
typedef struct { int unused; } Device;

MMRESULT waveOutOpen(Device **phwo, uint32_t uDeviceID, const WAVEFORMATEX *pwfx,
                     uintptr_t dwCallback, uintptr_t dwInstance, uint32_t fdwOpen)
{
    (void)uDeviceID; (void)dwCallback; (void)dwInstance; (void)fdwOpen;
    if (phwo == NULL || pwfx == NULL)
        return MMSYSERR_INVALPARAM;
    if ((pwfx->wFormatTag != WAVE_FORMAT_PCM && pwfx->wFormatTag != WAVE_FORMAT_IEEE_FLOAT)
        || pwfx->nChannels == 0 || pwfx->nSamplesPerSec == 0 || pwfx->nBlockAlign == 0)
        return WAVERR_BADFORMAT;
    Device *device = calloc(1, sizeof(Device));
    if (device == NULL)
        return MMSYSERR_NOMEM;
    *phwo = device;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL) return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR) || pwh->lpData == NULL) return MMSYSERR_INVALPARAM;
    pwh->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL) return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pwh->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutWrite(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL) return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(pwh->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    /* Taken whole: the buffer is played out and handed back at once. */
    pwh->dwFlags = (pwh->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

/* Pause, restart and reset act on buffers still queued; every buffer is done as soon as it is
   written, so none ever is. */
MMRESULT waveOutPause(Device *hwo)   { return hwo ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }
MMRESULT waveOutRestart(Device *hwo) { return hwo ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }
MMRESULT waveOutReset(Device *hwo)   { return hwo ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }

MMRESULT waveOutClose(Device *hwo)
{
    if (hwo == NULL) return MMSYSERR_INVALHANDLE;
    free(hwo);
    return MMSYSERR_NOERROR;
}
