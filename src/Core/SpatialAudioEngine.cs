using EVROTEC.Accessibility.Native;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SteamAudio = EVROTEC.Accessibility.Native.SteamAudioInterop;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// 3D positional audio engine using Steam Audio that plays
/// on a dedicated audio output device, independent of the game's audio.
/// </summary>
public sealed class SpatialAudioEngine : IDisposable
{
    // Steam Audio settings
    private const int SampleRate = 44100;
    private const int FrameSize = 1024;          // 23ms at 44.1kHz
    private const int MaxSources = 25;

    /// <summary>
    /// Slot indices run from 0 to MaxSources - 1, and each slot owns one binaural effect.
    /// </summary>
    public const int SlotBeep = 24;
    public const int SlotWallNorth = 20;

    // Loop settings: a gap of LoopGapSamples (60ms) between cycles of discrete
    // sounds, and FadeSamples of linear crossfade at the seam of seamless loops
    // so the join is never heard as a click.
    private const int LoopGapSamples = 2646;     // ~60 ms @ 44.1 kHz
    private const int FadeSamples = 88;          // ~2 ms @ 44.1 kHz
    private const float EnvelopeRate = 0.15f;    // Max per-frame level change (anti-click)

    //  Sound IDs 
    public const int SoundNone       = -1;
    public const int SoundPerson     = 0;
    public const int SoundItem       = 1;
    public const int SoundWallNorth  = 2;
    public const int SoundWallEast   = 3;
    public const int SoundWallSouth  = 4;
    public const int SoundWallWest   = 5;
    public const int SoundBeep       = 6;
    public const int SoundMainQuest  = 7;
    public const int SoundDestructible = 8;
    public const int SoundEnemyDigimon = 9;
    public const int SoundElevator   = 10;
    public const int SoundLadder     = 11;
    public const int SoundTransition = 12;
    public const int SoundDoor       = 13;
    private const int SoundCount     = 14;

    /// <summary>
    /// The file order must match the sound id constants, because ids index straight into this array
    /// and into _sounds.
    /// </summary>
    private static readonly string[] SoundFiles = {
        "person.wav", "item.wav",
        "wall_north.wav", "wall_east.wav", "wall_south.wav", "wall_west.wav",
        "pathfinder_beep.wav", "main_quest.wav", "destructible.wav",
        "enemy_digimon.wav", "elevator.wav", "ladder.wav", "transition.wav",
        "door.wav"
    };

    //  Native handles 
    private nint _context;
    private nint _hrtf;
    private nint[] _binauralEffects = new nint[MaxSources];
    private SteamAudio.IPLAudioBuffer _monoBuffer;
    private SteamAudio.IPLAudioBuffer _stereoBuffer;
    private SteamAudio.IPLAudioSettings _audioSettings;

    //  Audio data (mono float, 44100Hz) 
    private float[][] _sounds = new float[SoundCount][];

    //  Shared state (written by pipe thread, read by render thread) 
    private readonly object _lock = new();
    private SourceState[] _sources = new SourceState[MaxSources];
    private float _listenerX;
    private float _listenerY;
    private float _listenerZ;
    private float _listenerYaw;
    private bool _active;
    private long _lastSubmitMs;
    private int _resetVersion;
    private int _processedResetVersion;

    //  Per-source playback state (seamless loop) 
    private int[] _playbackPos = new int[MaxSources];       // next sample to emit
    private int[] _gapCounter = new int[MaxSources];        // > 0 while emitting silent gap
    private bool[] _prevActive = new bool[MaxSources];
    private int[] _prevSoundId = new int[MaxSources];
    private float[] _envelope = new float[MaxSources];      // Smoothed target volume
    private ulong[] _prevVoiceId = new ulong[MaxSources];
    private float[] _mixGain = new float[MaxSources];

    // Front/back shadow filter state: one-pole low-pass persisted across frames.
    private float[] _frontBackFilterState = new float[MaxSources];

    // Pre-allocated render buffers
    private float[] _monoFrame = new float[FrameSize];
    private float[] _mixBuffer = new float[FrameSize * 2]; // interleaved stereo
    private float[] _frameOutput = new float[FrameSize * 2];
    private int _frameOutputPos;
    private int _frameOutputRemaining;
    private SourceState[] _snapshot = new SourceState[MaxSources];
    private bool[] _updatedThisFrame = new bool[MaxSources];

    // Frame-boundary listener snapshot used by the render logic.
    private float _snapListenerX;
    private float _snapListenerY;
    private float _snapListenerZ;
    private float _snapListenerYaw;
    private bool _snapActive;

    //  Audio output (NAudio WaveOutEvent) 
    private WaveOutEvent? _waveOut;
    private bool _disposed;

    internal ISampleProvider Output { get; }
    /// <summary>
    /// Creates the engine and starts audio output on the default output device.
    /// </summary>
    public static SpatialAudioEngine? Initialize(string modDir)
    {
        SpatialAudioEngine? engine = null;
        try
        {
            engine = new SpatialAudioEngine(modDir);
            engine.StartOutput();
            Logger.Log("SpatialAudio", "Engine initialized successfully");
            return engine;
        }
        catch (Exception ex)
        {
            Logger.Log("SpatialAudio", $"Failed to initialize: {ex.Message}");
            // The engine is disposed on failure so a partially started output or native handles do
            // not outlive the failed call.
            try { engine?.Dispose(); }
            catch (Exception disposeEx) { Logger.Log("SpatialAudio", $"Initialization cleanup failed: {disposeEx.Message}"); }
            return null;
        }
    }

    internal SpatialAudioEngine(string modDir)
    {
        // 
        // Steam Audio initialization
        // 
        var ctxSettings = new SteamAudio.IPLContextSettings
        {
            version = 264193u,
            logCallback = nint.Zero,
            allocateCallback = nint.Zero,
            freeCallback = nint.Zero,
            simdLevel = SteamAudio.IPLSIMDLevel.AVX2,
            flags = 0
        };

        var err = SteamAudio.iplContextCreate(ref ctxSettings, out _context);
        if (err != SteamAudio.IPLerror.Success)
            throw new Exception($"iplContextCreate failed: {err}");

        _audioSettings = new SteamAudio.IPLAudioSettings
        {
            samplingRate = SampleRate,
            frameSize = FrameSize
        };

        var hrtfSettings = new SteamAudio.IPLHRTFSettings
        {
            type = SteamAudio.IPLHRTFType.Default,
            sofaFileName = nint.Zero,
            sofaData = nint.Zero,
            sofaDataSize = 0,
            volume = 1.0f,
            normType = SteamAudio.IPLHRTFNormType.None
        };

        err = SteamAudio.iplHRTFCreate(_context, ref _audioSettings, ref hrtfSettings, out _hrtf);
        if (err != SteamAudio.IPLerror.Success)
        {
            // The context is released here because the exception leaves the constructor before the
            // object is returned to anyone who could dispose it.
            SteamAudio.iplContextRelease(ref _context);
            throw new Exception($"iplHRTFCreate failed: {err}");
        }

        var binauralSettings = new SteamAudio.IPLBinauralEffectSettings
        {
            hrtf = _hrtf
        };

        for (int i = 0; i < MaxSources; i++)
        {
            err = SteamAudio.iplBinauralEffectCreate(_context, ref _audioSettings, ref binauralSettings, out _binauralEffects[i]);
            // A failed slot keeps a zero handle. Its target volume is then forced to 0 and Dispose
            // skips it.
            if (err != SteamAudio.IPLerror.Success)
                Logger.Log("SpatialAudio", $"Warning: binaural effect {i} failed: {err}");
        }

        err = SteamAudio.iplAudioBufferAllocate(_context, 1, FrameSize, out _monoBuffer);
        if (err != SteamAudio.IPLerror.Success)
            throw new Exception($"iplAudioBufferAllocate (mono) failed: {err}");

        err = SteamAudio.iplAudioBufferAllocate(_context, 2, FrameSize, out _stereoBuffer);
        if (err != SteamAudio.IPLerror.Success)
            throw new Exception($"iplAudioBufferAllocate (stereo) failed: {err}");

        // 
        // Load sound files
        // 
        string soundPath = Path.Combine(modDir, "sounds");
        for (int i = 0; i < SoundCount; i++)
        {
            string filePath = Path.Combine(soundPath, SoundFiles[i]);
            _sounds[i] = LoadWavMono(filePath);
            if (_sounds[i] != null)
                Logger.Log("SpatialAudio", $"Loaded {SoundFiles[i]}: {_sounds[i].Length} samples ({_sounds[i].Length / (float)SampleRate:F2}s)");
            else
                Logger.Log("SpatialAudio", $"Warning: Could not load {filePath}");
        }

        // -1 marks every slot as having no current sound, so the first SetSource on a slot
        // triggers a reset.
        Array.Fill(_prevSoundId, SoundNone);

        Output = new MixerProvider(this);
    }

    private void StartOutput()
    {
        _waveOut = new WaveOutEvent
        {
            DesiredLatency = 80
        };
        _waveOut.PlaybackStopped += (_, args) =>
        {
            if (args.Exception is not null)
                Logger.Log("SpatialAudio", $"Output stopped: {args.Exception}");
        };
        _waveOut.Init(new SampleToWaveProvider16(Output));
        _waveOut.Play();

        Logger.Log("SpatialAudio", "NAudio output started");
    }
    //  External API 

    /// <summary>
    /// Activates or deactivates spatial audio output.
    /// </summary>
    public void SetActive(bool active)
    {
        lock (_lock)
        {
            if (_active == active) return;
            _active = active;
            if (!active)
            {
                // Bumping the version asks the render thread to reset every slot on its next
                // frame.
                _resetVersion++;
                for (int i = 0; i < MaxSources; i++)
                    _sources[i].Active = false;
            }
        }

        try
        {
            if (_waveOut is not null)
            {
                if (active) _waveOut.Play();
                else _waveOut.Pause();
            }
        }
        catch (Exception ex)
        {
            Logger.Log("SpatialAudio", $"WaveOut state toggle failed: {ex.Message}");
        }

        Logger.Log("SpatialAudio", active ? "Activated" : "Deactivated");
    }

    /// <summary>
    /// Updates the listener (player character) position and facing direction.
    /// </summary>
    public void UpdateListener(float x, float y, float z, float yawRadians)
    {
        lock (_lock)
        {
            _listenerX = x;
            _listenerY = y;
            _listenerZ = z;
            _listenerYaw = yawRadians;
        }
    }

    /// <summary>
    /// Marks the start of a source update frame.
    /// </summary>
    public void BeginFrame()
    {
        // _updatedThisFrame is written outside the lock, so BeginFrame, SetSource and EndFrame are
        // expected to run on one thread in that order.
        Array.Clear(_updatedThisFrame);
    }

    /// <summary>
    /// Updates a sound source's position and state.
    /// </summary>
    public void SetSource(int slot, int soundId, float worldX, float worldY, float worldZ, float volume, ulong voiceId = 0)
    {
        if (slot < 0 || slot >= MaxSources) return;
        if (soundId < 0 || soundId >= SoundCount) return;

        lock (_lock)
        {
            // IntervalSamples is left as it was, so an interval set earlier persists across
            // position updates.
            _sources[slot].Active = true;
            _sources[slot].SoundId = soundId;
            _sources[slot].WorldX = worldX;
            _sources[slot].WorldY = worldY;
            _sources[slot].WorldZ = worldZ;
            _sources[slot].Volume = volume;
            _sources[slot].VoiceId = voiceId;
        }

        _updatedThisFrame[slot] = true;
    }

    public void SetSourceInterval(int slot, float intervalSeconds)
    {
        if (slot < 0 || slot >= MaxSources) return;
        // For example, 0.25 s gives 11025 samples. Zero or a negative value gives 0, which means
        // the default gap behaviour.
        int samples = intervalSeconds > 0f ? (int)(intervalSeconds * SampleRate) : 0;
        lock (_lock) _sources[slot].IntervalSamples = samples;
    }

    /// <summary>
    /// Silences all sources but keeps the audio output running.
    /// </summary>
    public void Silence()
    {
        lock (_lock)
        {
            if (!_active) return;
            _active = false;
            _resetVersion++;
            for (int i = 0; i < MaxSources; i++)
                _sources[i].Active = false;
        }
    }

    internal bool SilenceIfStale(long maxAgeMs)
    {
        lock (_lock)
        {
            // Silence takes the same lock again, which Monitor allows on the thread that already
            // holds it.
            if (!_active || Environment.TickCount64 - _lastSubmitMs < maxAgeMs)
                return false;
            Silence();
            return true;
        }
    }

    /// <summary>
    /// Marks the end of a source update frame. Sources not updated this frame
    /// are deactivated (stopped sources become inactive within one frame).
    /// </summary>
    public void EndFrame()
    {
        lock (_lock)
        {
            // A completed frame is what keeps the feed fresh for SilenceIfStale.
            _lastSubmitMs = Environment.TickCount64;
            for (int i = 0; i < MaxSources; i++)
            {
                // Any slot not refreshed between BeginFrame and EndFrame is turned off and fades
                // out through the envelope.
                if (!_updatedThisFrame[i])
                    _sources[i].Active = false;
            }
        }
    }

    /// <summary>
    /// Stops audio output entirely.
    /// </summary>
    public void StopAll()
    {
        lock (_lock)
        {
            _active = false;
            _resetVersion++;
            for (int i = 0; i < MaxSources; i++)
                _sources[i].Active = false;
        }

        // The output is paused, not stopped, so SetActive(true) can resume it with Play.
        try { _waveOut?.Pause(); } catch (Exception ex) { Logger.Log("SpatialAudio", $"WaveOut pause failed: {ex.Message}"); }
    }

    //  Audio render (called from the output's read callback) 

    private unsafe void ProcessFrame()
    {
        // 
        // Snapshot state under lock
        // 
        bool wasReset;
        lock (_lock)
        {
            _snapActive = _active;
            _snapListenerX = _listenerX;
            _snapListenerY = _listenerY;
            _snapListenerZ = _listenerZ;
            _snapListenerYaw = _listenerYaw;

            // State is copied under the lock so the DSP below runs without holding it. Writers on
            // the pipe thread therefore never wait on a whole frame render.
            Array.Copy(_sources, _snapshot, MaxSources);
            // Resets requested from other threads are only counted there. The native effects and
            // per-slot buffers are reset here, on the render thread that uses them.
            wasReset = _processedResetVersion != _resetVersion;
            _processedResetVersion = _resetVersion;
        }

        Array.Clear(_mixBuffer);

        // This runs before the inactive check so a deactivated engine still clears its slots
        // before the output goes silent.
        if (wasReset)
        {
            for (int i = 0; i < MaxSources; i++)
                ResetSource(i);
        }

        if (!_snapActive)
        {
            Array.Copy(_mixBuffer, _frameOutput, _frameOutput.Length);
            return;
        }

        // 
        // Process each source
        // 
        for (int s = 0; s < MaxSources; s++)
        {
            ref var src = ref _snapshot[s];

            // A new sound or a new voice id restarts playback from sample 0 and clears the
            // envelope, so the new cue fades in fresh.
            if (src.Active && (src.SoundId != _prevSoundId[s] || src.VoiceId != _prevVoiceId[s]))
            {
                ResetSource(s);
                _prevSoundId[s] = src.SoundId;
                _prevVoiceId[s] = src.VoiceId;
            }

            // Compute target volume for envelope smoothing
            float target = (src.Active && src.Volume > 0.0001f && _binauralEffects[s] != nint.Zero)
                ? src.Volume : 0f;

            // Smooth envelope toward target (anti-click: max change per frame = EnvelopeRate)
            float env = _envelope[s];
            // At 0.15 per frame, fading from 0 to 1 takes 7 frames, about 160 ms.
            float envPrev = env;
            if (env < target)
                env = MathF.Min(target, env + EnvelopeRate);
            else if (env > target)
                env = MathF.Max(target, env - EnvelopeRate);
            _envelope[s] = env;

            // Skip source entirely when fully faded out and not active
            if (envPrev <= 0.0001f && target <= 0.0001f)
            {
                ResetSource(s);
                continue;
            }

            _prevActive[s] = true;

            // Fill mono frame with looping fade
            var sound = _sounds[src.SoundId];
            if (sound == null) continue;
            int customInterval = src.IntervalSamples;
            // Wall sounds (IDs 2-5) use the seamless loop so they sound continuous.
            // All other sounds use the timed loop with gap support.
            bool seamlessLoop = src.SoundId >= SoundWallNorth && src.SoundId <= SoundWallWest;
            FillMonoFrame(s, sound, seamlessLoop, customInterval);

            // Listener-relative direction
            var dir = WorldToListenerDirection(
                src.WorldX, src.WorldY, src.WorldZ,
                _snapListenerX, _snapListenerY, _snapListenerZ, _snapListenerYaw);
            // Distance factor: 0 within 3 units, ramping up to 1 at 8 units.
            float distX = src.WorldX - _snapListenerX, distY = src.WorldY - _snapListenerY, distZ = src.WorldZ - _snapListenerZ;
            float dist = MathF.Sqrt(distX * distX + distY * distY + distZ * distZ);
            // For example, at a distance of 5.5 the scale is 0.5. Sources within 3 units get no
            // shadow filtering and no behind-attenuation.
            float distScale = MathF.Max(0f, MathF.Min(1f, (dist - 3f) / 5f));
            ApplyFrontBackShadow(s, dir.z, distScale);

            // Apply to Steam Audio binaural effect
            float* monoPtr = (float*)(*(nint*)_monoBuffer.data);
            fixed (float* src2 = _monoFrame)
                Buffer.MemoryCopy(src2, monoPtr, FrameSize * sizeof(float), FrameSize * sizeof(float));

            var binauralParams = new SteamAudio.IPLBinauralEffectParams
            {
                direction = dir,
                interpolation = SteamAudio.IPLHRTFInterpolation.Bilinear,
                spatialBlend = 1.0f,
                hrtf = _hrtf,
                peakDelays = nint.Zero
            };

            SteamAudio.iplBinauralEffectApply(_binauralEffects[s], ref binauralParams, ref _monoBuffer, ref _stereoBuffer);

            //  Front/back shadow: quieter for distant sources behind the listener 
            float frontBackCase = MathF.Max(0f, MathF.Min(1f, (dir.z + 0.3f) / 1.3f));
            float effectiveCase = frontBackCase * distScale;

            // Only distant sources behind the listener are reduced, down to 70% volume.
            float caseReduction = 1.0f - 0.3f * effectiveCase; // 70%-100%
            float effectiveVol = env * caseReduction;

            // Ramp mix gain across frame for smooth volume changes
            float prevGain = _mixGain[s];
            // The gain moves linearly from last frame's value to this frame's value over the 1024
            // samples, so volume changes never step between frames.
            float gainStep = (effectiveVol - prevGain) / FrameSize;
            _mixGain[s] = effectiveVol;

            // Mix HRTF output into final buffer with per-sample gain ramp
            float* binauralL = (float*)(*(nint*)_stereoBuffer.data);
            float* binauralR = (float*)(*(nint*)(_stereoBuffer.data + 1));

            for (int i = 0; i < FrameSize; i++)
            {
                // The index is i + 1 so the last sample lands exactly on effectiveVol, which
                // becomes prevGain for the next frame.
                float gain = prevGain + gainStep * (i + 1);
                _mixBuffer[i * 2]     += binauralL[i] * gain;
                _mixBuffer[i * 2 + 1] += binauralR[i] * gain;
            }
        }

        // Soft clip
        for (int i = 0; i < FrameSize * 2; i++)
            _mixBuffer[i] = MathF.Tanh(_mixBuffer[i]);

        Array.Copy(_mixBuffer, _frameOutput, _frameOutput.Length);
    }

    private void ResetSource(int slot)
    {
        // The binaural effect is only reset if it was used since the last reset, which avoids a
        // native call for idle slots every frame.
        if (_prevActive[slot] && _binauralEffects[slot] != nint.Zero)
            SteamAudio.iplBinauralEffectReset(_binauralEffects[slot]);
        _prevActive[slot] = false;
        _playbackPos[slot] = 0;
        _gapCounter[slot] = 0;
        // -1 matches no valid sound id, so the next active frame is treated as a change.
        _prevSoundId[slot] = SoundNone;
        _prevVoiceId[slot] = 0;
        _envelope[slot] = 0f;
        _mixGain[slot] = 0f;
        _frontBackFilterState[slot] = 0f;
    }

    /// <summary>
    /// Fills one frame of mono audio from a sound buffer, with fade at
    /// loop seams for continuous audio (no clicks) and optional gap
    /// between cycles for distinguishable discrete sounds.
    /// </summary>
    /// <param name="slot">Source slot for per-source state.</param>
    /// <param name="sound">One-cycle sample buffer.</param>
    /// <param name="seamlessLoop">When true, crossfade at the wrap point and
    /// emit no gap — the sound repeats continuously. Use for wall sounds.</param>
    /// <param name="customGapSamples">Per-source cycle length in samples. When > 0
    /// and the loop is not seamless, it replaces the default gap behavior. Use for
    /// timed pathfinder beeps where the rate comes from game logic.</param>
    private void FillMonoFrame(int slot, float[] sound, bool seamlessLoop, int customGapSamples)
    {
        int soundLen = sound.Length;

        // Determine cycle condition
        int cycleEnd;        // Samples of sound played per cycle
        bool lowRateLoop;

        // A timed loop applies only to non-seamless sounds whose interval is shorter than the
        // sound. For example, a 0.25 s interval (11025 samples) on a 20000-sample beep plays the
        // first 11025 samples of each cycle.
        if (!seamlessLoop && customGapSamples > 0 && customGapSamples < soundLen)
        {
            // Timed loop: an interval shorter than the sound cuts each cycle
            // off at the interval.
            cycleEnd = customGapSamples;
            lowRateLoop = true;
        }
        else
        {
            cycleEnd = soundLen;  // Only the sound, no gap
            lowRateLoop = false;
        }

        int pos = _playbackPos[slot];
        int gap = _gapCounter[slot];
        // Capped at half the sound so the head and tail blend regions never overlap on very short
        // wall sounds.
        int fade = seamlessLoop ? Math.Min(FadeSamples, soundLen / 2) : 0;

        for (int i = 0; i < FrameSize; i++)
        {
            if (gap > 0)
            {
                _monoFrame[i] = 0;
                gap--;
                // The read position rewinds only once the silence has run out, so the next cycle
                // starts from the first sample.
                if (gap == 0)
                    pos = 0;
                continue;
            }

            // In seamless mode the first `fade` samples were already blended into the tail.
            // Restarting at `fade` keeps them from being heard twice. For example, with fade = 88
            // the last tail sample equals sound[87], and playback continues at sound[88].
            if (pos >= cycleEnd)
                pos = fade; // For seamless, skip past the crossfade region

            float val = sound[pos];

            // Crossfade at seamless loop seam (linear)
            if (fade > 0 && pos >= soundLen - fade)
            {
                int fadePos = pos - (soundLen - fade);
                // t runs from 1/fade up to exactly 1, so the final tail sample is fully the head
                // sample and the seam has no jump.
                float t = (fadePos + 1f) / fade;
                val = val + (sound[fadePos] - val) * t;
            }
            else if (!seamlessLoop)
            {
                // Non-seamless: tiny head & tail fades at one-shot boundaries.
                // Protects against WAV DC-offset clicks.
                if (pos < FadeSamples)
                    val *= pos / (float)FadeSamples;
                int fromEnd = cycleEnd - pos;
                if (fromEnd <= FadeSamples)
                    val *= fromEnd / (float)FadeSamples;
            }

            _monoFrame[i] = val;
            pos++;

            // Enter gap when cycle completes
            if (pos >= cycleEnd && !seamlessLoop)
            {
                if (lowRateLoop)
                {
                    // The cycle was already cut to the interval: restart after
                    // a single silent sample.
                    gap = 1;
                }
                else if (customGapSamples > 0)
                {
                    // Interval at least as long as the sound: pad with silence
                    // up to the interval, at least one sample.
                    gap = Math.Max(1, customGapSamples - soundLen);
                }
                else
                {
                    // 2646 silent samples (60 ms) between cycles keep repeated discrete cues
                    // distinguishable.
                    gap = LoopGapSamples;
                }
            }
        }

        // Position and remaining gap persist per slot, so a sound or a gap can span frame
        // boundaries.
        _playbackPos[slot] = pos;
        _gapCounter[slot] = gap;
    }

    private void ApplyFrontBackShadow(int slot, float dirZ, float distScale)
    {
        // dirZ is the negated forward component, so positive means behind. The factor is 0 at dirZ
        // = -0.3, slightly in front, and 1 directly behind.
        float fbCase = MathF.Max(0f, MathF.Min(1f, (dirZ + 0.3f) / 1.3f));
        float effectiveCase = fbCase * distScale;
        // The cutoff ranges from 16 kHz (front or near) down to 2 kHz (far and directly behind),
        // which muffles distant sources at the back.
        float cutoff = 16000f - 14000f * effectiveCase;
        float dt = 1f / SampleRate;
        float rc = 1f / (2f * MathF.PI * cutoff);
        // One-pole low-pass coefficient derived from the cutoff. For example, at 2 kHz alpha is
        // about 0.22.
        float alpha = dt / (rc + dt);
        float state = _frontBackFilterState[slot];
        for (int i = 0; i < FrameSize; i++)
        {
            state += alpha * (_monoFrame[i] - state);
            _monoFrame[i] = state;
        }
        // State carries into the next frame so the filter output stays continuous across frame
        // boundaries. ResetSource clears it.
        _frontBackFilterState[slot] = state;
    }

    /// <summary>
    /// Converts world-space source position into Steam Audio's listener-relative direction.
    /// </summary>
    private static SteamAudio.IPLVector3 WorldToListenerDirection(
        float srcX, float srcY, float srcZ,
        float listX, float listY, float listZ, float yaw)
    {
        float dx = srcX - listX;
        float dy = srcY - listY;
        float dz = srcZ - listZ;

        float len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // A source at the listener's position has no direction, so it is placed straight ahead
        // rather than dividing by zero.
        if (len < 0.001f)
            return new SteamAudio.IPLVector3(0, 0, -1);

        dx /= len;
        dy /= len;
        dz /= len;

        // Steam Audio uses right-handed coordinates: +X right, +Y up, -Z forward.
        // The game uses +Y up, with the facing direction in the XZ plane given by yaw.
        float fx = MathF.Sin(yaw);
        float fy = 0f;
        float fz = MathF.Cos(yaw);
        float ux = 0f;                 // world up
        float uy = 1f;
        float uz = 0f;
        float rx = fy * uz - fz * uy;  // right = cross(forward, worldUp)
        float ry = fz * ux - fx * uz;
        float rz = fx * uy - fy * ux;

        float relR = dx * rx + dy * ry + dz * rz;          // dot(worldDelta, right)
        float relU = dx * ux + dy * uy + dz * uz;          // dot(worldDelta, up)
        float relF = dx * fx + dy * fy + dz * fz;          // dot(worldDelta, forward)

        // Forward is negated because Steam Audio treats -Z as ahead.
        return new SteamAudio.IPLVector3(relR, relU, -relF);
    }

    //  WAV loader (mono float, resamples to 44100 if needed) 

    private static float[]? LoadWavMono(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var reader = new AudioFileReader(path);
            ISampleProvider wav = reader.WaveFormat.Channels switch
            {
                1 => reader,
                2 => new StereoToMonoSampleProvider(reader),
                int channels => throw new InvalidDataException($"Unsupported channel count: {channels}")
            };

            // Sounds are converted to mono at 44.1 kHz once at load time, so the render loop can
            // index samples directly.
            if (wav.WaveFormat.SampleRate != SampleRate)
                wav = new WdlResamplingSampleProvider(wav, SampleRate);

            var samples = new List<float>();
            var frame = new float[4096];
            int read;
            while ((read = wav.Read(frame, 0, frame.Length)) > 0)
                samples.AddRange(frame.AsSpan(0, read));

            // An empty file counts as unloaded. Slots using it are skipped at render time.
            return samples.Count == 0 ? null : samples.ToArray();
        }
        catch (Exception ex)
        {
            Logger.Log("SpatialAudio", $"Error loading {path}: {ex.Message}");
            return null;
        }
    }

    public readonly record struct SourceUpdate(int SoundId, float X, float Y, float Z, float Volume, float IntervalSeconds = 0f, ulong VoiceId = 0);

    private sealed class MixerProvider : ISampleProvider
    {
        private readonly SpatialAudioEngine _engine;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
        public MixerProvider(SpatialAudioEngine engine) { _engine = engine; }
        public int Read(float[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                // Audio is rendered in whole 1024-sample frames (2048 interleaved floats) and
                // handed out piecewise across reads of any size.
                if (_engine._frameOutputRemaining <= 0)
                {
                    _engine.ProcessFrame();
                    _engine._frameOutputPos = 0;
                    _engine._frameOutputRemaining = FrameSize * 2;
                }
                int toCopy = Math.Min(count - totalRead, _engine._frameOutputRemaining);
                Array.Copy(_engine._frameOutput, _engine._frameOutputPos, buffer, offset + totalRead, toCopy);
                _engine._frameOutputPos += toCopy;
                _engine._frameOutputRemaining -= toCopy;
                totalRead += toCopy;
            }
            // It always reports a full buffer, including silence, so the output device never sees
            // an end of stream.
            return count;
        }
    }

    //  Dispose 

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_waveOut is not null)
        {
            // Output stops before the native buffers are freed, so no read callback can render
            // into released memory.
            _waveOut.Stop();
            _waveOut.Dispose();
            _waveOut = null;
        }

        SteamAudio.iplAudioBufferFree(_context, ref _stereoBuffer);
        SteamAudio.iplAudioBufferFree(_context, ref _monoBuffer);
        for (int i = 0; i < MaxSources; i++)
        {
            if (_binauralEffects[i] != nint.Zero)
                SteamAudio.iplBinauralEffectRelease(ref _binauralEffects[i]);
        }
        if (_hrtf != nint.Zero)
            SteamAudio.iplHRTFRelease(ref _hrtf);
        if (_context != nint.Zero)
            SteamAudio.iplContextRelease(ref _context);

        Logger.Log("SpatialAudio", "Engine disposed");
    }

    private struct SourceState
    {
        public volatile bool Active;
        public int SoundId;
        public float WorldX;
        public float WorldY;
        public float WorldZ;
        public float Volume;
        public int IntervalSamples;
        public ulong VoiceId;
    }
}
