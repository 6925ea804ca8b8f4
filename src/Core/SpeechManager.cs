using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Native;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Queues speech from any thread and sends it to one active prism backend from the game thread in
/// Flush(). Backend state is guarded by _backendLock and the queue by _queueLock.
/// </summary>
internal sealed class SpeechManager : IDisposable
{
    // Backend feature flags as reported by prism_backend_get_features.
    private const ulong FeatureSupported = 1;
    /// <summary>
    /// Each flag is a single bit tested with Supports(). Values are powers of two, e.g. 4 = bit 2
    /// and 32 = bit 5.
    /// </summary>
    private const ulong FeatureSupportsSpeak = 4;
    private const ulong FeatureSupportsOutput = 32;
    private const ulong FeatureSetVolume = 1024;
    private const ulong FeatureSetRate = 4096;
    private const ulong FeatureSupportsRefreshVoices = 65536;
    private const ulong FeatureSupportsGetVoices = 131072;
    private const ulong FeatureSupportsGetVoice = 1048576;
    private const ulong FeatureSupportsVoice = 2097152;

    // Pending speak requests. Flush drains this into prism_backend_* calls on the
    // game thread, once per frame. Guarded by _queueLock.
    private readonly object _queueLock = new();
    /// <summary>
    /// Not readonly: Flush replaces the list under _queueLock.
    /// </summary>
    private List<SpeechRequest> _queue = new();

    // The prism context owns the registry; the backend is one live speech engine.
    private nint _context;

    // The active TTS engine. Created once on init; when the user picks a different
    // engine via SwitchBackend, the previous backend is freed and this pointer
    // swapped. Guarded by _backendLock.
    private readonly object _backendLock = new();
    private nint _backend;
    private string _backendName = "";
    private ulong _backendFeatures;
    private ulong _backendId;

    // Game's last-seen focus state. Used in Flush to detect focus transitions
    // OUT of the game → silence everything.
    private bool _lastSeenFocused = true;

    public static SpeechManager? Instance { get; private set; }

    // Backends excluded from the engine list, keyed on their registry id.
    private static readonly HashSet<ulong> CycleExcludedBackends = new()
    {
        7077670808258580366UL,
        7464667106434960564UL,
    };

    // Initialize prism, load prism.dll from modDirectory, pick the best available
    // backend, apply user-selected voice + rate/volume.
    // Must be called exactly once before any Speak().
    public static SpeechManager Initialize(string modDirectory)
    {
        // Instance is set even if Init bailed out early. In that case IsInitialized reports false
        // and Speak() drops everything.
        var mgr = new SpeechManager();
        mgr.Init(modDirectory);
        Instance = mgr;
        return mgr;
    }

    public bool IsInitialized
    {
        get
        {
            lock (_backendLock) return _backend != 0;
        }
    }

    private void Init(string modDirectory)
    {
        var dll = Path.Combine(modDirectory, "prism.dll");
        if (!File.Exists(dll))
        {
            Logger.Log("Speech", $"prism.dll not found at: {dll}");
            return;
        }

        // Pre-load by absolute path so the P/Invoke calls resolve to the mod's copy.
        if (!NativeLibrary.TryLoad(dll, out _))
        {
            Logger.Log("Speech", "Failed to load prism.dll");
            return;
        }
        Logger.Log("Speech", "prism.dll loaded");

        var cfg = PrismInterop.prism_config_init();
        _context = PrismInterop.prism_init(ref cfg);
        if (_context == 0)
        {
            Logger.Log("Speech", "prism_init failed");
            return;
        }

        LogAvailableBackends();

        // Honor the user's saved engine preference first; fall back to prism_registry_
        // create_best if it isn't available (or no preference is set).
        var prefer = Logger.Settings.SpeechEngineId;
        // An id of 0 means no saved preference, so the registry's best pick is used.
        if (prefer != 0 && PrismInterop.prism_registry_exists(_context, prefer))
        {
            if (CreateAndInitBackend(prefer))
            {
                Logger.Log("Speech", $"Initial backend: {_backendName} (user preference)");
                ApplyVoiceAndParamsFromSettings();
                return;
            }
            Logger.Log("Speech", $"Preferred backend 0x{prefer:X16} failed to init — falling back to best");
        }

        // Pick the best available backend.
        lock (_backendLock)
        {
            // The best pick is bound straight into _backend. FinishBackendInit_Locked resets it to
            // 0 if initialization fails, which the check below relies on.
            _backend = PrismInterop.prism_registry_create_best(_context);
            if (_backend != 0)
                FinishBackendInit_Locked();
        }

        if (_backend == 0)
        {
            Logger.Log("Speech", "No speech backend available");
            return;
        }

        Logger.Log("Speech", $"Initial backend: {_backendName} (auto)");
        ApplyVoiceAndParamsFromSettings();
    }

    private unsafe void LogAvailableBackends()
    {
        var n = PrismInterop.prism_registry_count(_context);
        Logger.Log("Speech", $"Prism: {n} backends registered");
        for (nuint i = 0; i < n; i++)
        {
            var id = PrismInterop.prism_registry_id_at(_context, i);
            var name = PrismInterop.GetRegistryName(_context, id);
            Logger.Log("Speech", $"  [{i}] {name} (0x{id:X16})");
        }
    }

    // ============================================================
    //  Public API — all thread-callable speak / control methods
    // ============================================================

    // Push a speak request. interrupt=true cuts off current speech and
    // speaks this now; interrupt=false appends to the queue. owner is an optional
    // tag used by Silence(owner) to cancel a specific panel's speech without
    // touching others. Output is flushed from the game thread in Flush().
    public void Speak(string text, bool interrupt, object? owner = null)
    {
        // Empty input is ignored. The mute and focus checks come before any locking or text
        // processing.
        if (string.IsNullOrEmpty(text) || _muted) return;
        if (Logger.Settings.SpeakOnlyWhenFocused && !Win32Focus.IsGameFocused()) return;

        // Drop speech when no backend is active.
        lock (_backendLock) { if (_backend == 0) return; }

        // Processing can reduce the text to nothing. Such requests are dropped rather than queued.
        var processed = TextProcessor.Process(text);
        if (string.IsNullOrEmpty(processed)) return;

        lock (_queueLock)
            _queue.Add(new SpeechRequest(processed, interrupt, owner));
    }

    // Cancel pending + in-flight speech.
    public void Silence()
    {
        lock (_queueLock) _queue.Clear();
        lock (_backendLock)
        {
            if (_backend != 0) PrismInterop.prism_backend_stop(_backend);
            // Silence clears everything; drop the owner tag so future Silence(owner)
            // calls operate against a fresh baseline.
            _activeOwner = null;
        }
    }

    // Remove this owner's pending queue entries, and stop the backend only if the
    // last spoken request came from this exact owner.
    public void Silence(object owner)
    {
        // Runs even when the active owner differs. This owner's queued requests must never reach
        // the backend, whoever is speaking now.
        lock (_queueLock) _queue.RemoveAll(request => request.Owner == owner);
        lock (_backendLock)
        {
            // Both the owner filter above and this check compare by reference. Two different
            // objects with equal contents never cancel each other's speech. If another owner's
            // request was spoken after this one, the backend is left running.
            if (!ReferenceEquals(_activeOwner, owner))
                return; // someone else spoke since; don't touch
            if (_backend != 0) PrismInterop.prism_backend_stop(_backend);
            _activeOwner = null;
        }
    }

    // Drain the queue into the backend. Called once per frame from the game thread.
    // When speaking only while focused, a transition from focused → unfocused
    // silences everything.
    public void Flush()
    {
        // Handle focus transitions before draining. Dedup via `_lastSeenFocused`.
        if (Logger.Settings.SpeakOnlyWhenFocused)
        {
            bool isFocusedNow = Win32Focus.IsGameFocused();
            // Silence() fires only on the focused → unfocused edge, not on every unfocused frame.
            // That way speech is stopped once, not re-stopped each frame.
            if (_lastSeenFocused && !isFocusedNow)
                Silence();
            _lastSeenFocused = isFocusedNow;
            // While unfocused, nothing is drained. The transition above already cleared the queue,
            // and Speak() refuses new requests while unfocused.
            if (!isFocusedNow) return;
        }
        else
        {
            // Resetting to true here means that, if the setting is turned on while the game is
            // unfocused, the next Flush sees a transition and silences.
            _lastSeenFocused = true;
        }

        // Swap-and-drain under lock so Speak() can keep appending while we process.
        List<SpeechRequest> drained;
        lock (_queueLock)
        {
            if (_queue.Count == 0) return;
            // Swap in a fresh list instead of copying, so the lock is held only for the swap.
            // Speak() keeps appending to the new list while this batch is sent outside the lock.
            drained = _queue;
            _queue = new List<SpeechRequest>();
        }
        // Snapshot backend ptr + features under the backend lock.
        nint backend;
        ulong features;
        lock (_backendLock) { backend = _backend; features = _backendFeatures; }
        // The whole batch uses this one snapshot. A SwitchBackend during the loop affects only the
        // next Flush.
        if (backend == 0) return;

        bool hasOutput = (features & FeatureSupportsOutput) != 0;
        bool hasSpeak = (features & FeatureSupportsSpeak) != 0;

        foreach (var (text, interrupt, owner) in drained)
        {
            // Prefer output(); fall back to speak() for backends that lack output.
            PrismError err;
            if (hasOutput)       err = PrismInterop.prism_backend_output(backend, text, interrupt);
            else if (hasSpeak)   err = PrismInterop.prism_backend_speak(backend, text, interrupt);
            else                 err = PrismError.NotImplemented;
            if (err != PrismError.Ok)
                Logger.Log("Speech", $"Output error: {PrismInterop.GetErrorString(err)}");
            else
            {
                // Only remember the owner when the backend actually spoke it.
                // Owner-scoped Silence() calls use this.
                lock (_backendLock)
                    _activeOwner = owner;
            }

            Logger.Debug("Speech", $"[{(interrupt ? "INT" : "QUE")}] {text}");
        }
    }

    public bool IsMuted => _muted;

    // While muted, Speak() returns early so no new speech enters the queue.
    // Turning mute on also silences current speech.
    private bool _muted;
    public void SetMuted(bool muted)
    {
        _muted = muted;
        // Unmuting does not replay anything. Requests refused while muted are gone.
        if (muted) Silence();
    }

    // ============================================================
    //  Multi-backend management (registry enumeration + switching)
    // ============================================================

    // Owner of the last completed prism_backend_speak/output call, if any. Used by
    // Silence(owner) so callers can cancel only their own speech without blanket-
    // silencing the backend. Guarded by _backendLock — only read/mutate there.
    private object? _activeOwner;

    // Enumerate the backends the registry knows about. The current backend is always
    // listed; others are skipped if excluded, if they can't be created, or if their
    // features show they couldn't speak.
    public unsafe IReadOnlyList<(ulong Id, string Name)> EnumerateBackends()
    {
        var result = new List<(ulong, string)>();
        if (_context == 0) return result;

        var n = PrismInterop.prism_registry_count(_context);
        for (nuint i = 0; i < n; i++)
        {
            var id = PrismInterop.prism_registry_id_at(_context, i);
            // Never probe the currently-loaded backend.
            if (id == CurrentBackendId) { result.Add((id, PrismInterop.GetRegistryName(_context, id))); continue; }
            if (CycleExcludedBackends.Contains(id)) continue;

            // Each listed candidate costs a create and a free on every call. The handle is never
            // initialized, only used to read its features.
            var handle = PrismInterop.prism_registry_create(_context, id);
            if (handle == 0) continue;
            try
            {
                var features = PrismInterop.prism_backend_get_features(handle);
                // Required: the backend must be supported and able to speak or output.
                if (!Supports(features, FeatureSupported)) continue;
                // Either capability is enough, matching Flush, which prefers output() and falls
                // back to speak().
                const ulong RenderMask = FeatureSupportsSpeak
                                       | FeatureSupportsOutput;
                if ((features & RenderMask) == 0) continue;
            }
            finally { PrismInterop.prism_backend_free(handle); }

            result.Add((id, PrismInterop.GetRegistryName(_context, id)));
        }
        return result;
    }

    public ulong CurrentBackendId { get { lock (_backendLock) return _backendId; } }
    public string CurrentBackendName { get { lock (_backendLock) return _backendName; } }
    public ulong CurrentBackendFeatures { get { lock (_backendLock) return _backendFeatures; } }

    // Swap to a different backend by registry id. The new backend is created +
    // initialized first; only on success do we free the old one and point
    // _backend at the new ptr. Returns false if the new backend fails
    // to create/init or the registry id doesn't exist.
    public unsafe bool SwitchBackend(ulong newId)
    {
        if (_context == 0) return false;

        // id=0 is a valid sentinel meaning "App Default" — resolve to whichever backend
        // prism_registry_create_best picks.
        if (newId != 0 && !PrismInterop.prism_registry_exists(_context, newId))
        {
            Logger.Log("Speech", $"SwitchBackend: 0x{newId:X16} not in registry");
            return false;
        }

        // Same-backend short-circuit.
        lock (_backendLock) { if (newId == _backendId) return true; }

        // An id of 0 asks the registry for its best pick. The real id is recovered by name further
        // down.
        var newHandle = newId == 0
            ? PrismInterop.prism_registry_create_best(_context)
            : PrismInterop.prism_registry_create(_context, newId);
        if (newHandle == 0)
        {
            Logger.Log("Speech", $"SwitchBackend: registry_create returned null for 0x{newId:X16}");
            return false;
        }

        var newName = PrismInterop.GetBackendName(newHandle);
        var initErr = PrismInterop.prism_backend_initialize(newHandle);
        // AlreadyInitialized counts as success here, as in CreateAndInitBackend and
        // FinishBackendInit_Locked.
        if (initErr != PrismError.Ok && initErr != PrismError.AlreadyInitialized)
        {
            Logger.Log("Speech", $"Backend '{newName}' init failed: {PrismInterop.GetErrorString(initErr)} — old backend retained");
            PrismInterop.prism_backend_free(newHandle);
            return false;
        }
        var newFeatures = PrismInterop.prism_backend_get_features(newHandle);
        // Recover the registry id from the name match in case the caller passed 0.
        if (newId == 0)
        {
            // Walk registry and match by name to learn which id was picked.
            var matches = new List<ulong>();
            for (nuint i = 0, n = PrismInterop.prism_registry_count(_context); i < n; i++)
            {
                var candId = PrismInterop.prism_registry_id_at(_context, i);
                if (PrismInterop.GetRegistryName(_context, candId) == newName) matches.Add(candId);
            }
            // Zero or several registry entries with the same name leave the id ambiguous. The new
            // handle is freed so the current backend keeps running unchanged.
            if (matches.Count != 1)
            {
                Logger.Log("Speech",
                    $"Default backend '{newName}' has {matches.Count} registry matches; old backend retained");
                PrismInterop.prism_backend_free(newHandle);
                return false;
            }
            newId = matches[0];
        }

        // Swap under lock so in-flight Speak/Flush coexistence is tight.
        nint oldHandle;
        // Publish all four fields together under one lock. Readers never see a new handle paired
        // with the old features or id.
        lock (_backendLock)
        {
            oldHandle = _backend;
            _backend = newHandle;
            _backendId = newId;
            _backendName = newName;
            _backendFeatures = newFeatures;
        }

        // Free the old ptr. prism_backend_stop first to cut any in-flight utterance.
        if (oldHandle != 0)
        {
            // The old handle is stopped and freed outside the lock. Callers that snapshotted it
            // earlier under _backendLock may still hold the old value.
            try { PrismInterop.prism_backend_stop(oldHandle); } catch { /* best-effort */ }
            PrismInterop.prism_backend_free(oldHandle);
        }

        // Reapply user-saved voice + tuning to the new backend.
        ApplyVoiceAndParamsFromSettings();

        Logger.Log("Speech",
            $"Switched backend → {newName} (0x{newId:X16}) features=0x{newFeatures:X16} " +
            $"[speak={Supports(newFeatures, FeatureSupportsSpeak)} " +
            $"output={Supports(newFeatures, FeatureSupportsOutput)} " +
            $"voice={Supports(newFeatures, FeatureSupportsVoice)} " +
            $"rate={Supports(newFeatures, FeatureSetRate)} " +
            $"volume={Supports(newFeatures, FeatureSetVolume)}]");
        return true;
    }

    // Inside Init, before a backend is active, _context is set but _backend is
    // not — so SwitchBackend can't be used for the initial pick. Produce a
    // handle for `id`, initialize it, and bind it if both succeed.
    private bool CreateAndInitBackend(ulong id)
    {
        var handle = PrismInterop.prism_registry_create(_context, id);
        if (handle == 0) return false;
        var name = PrismInterop.GetBackendName(handle);
        var err = PrismInterop.prism_backend_initialize(handle);
        if (err == PrismError.Ok || err == PrismError.AlreadyInitialized)
        {
            var features = PrismInterop.prism_backend_get_features(handle);
            // The four fields are set together so readers under _backendLock never see a handle
            // without its features.
            lock (_backendLock) { _backend = handle; _backendName = name; _backendFeatures = features; _backendId = id; }
            return true;
        }
        Logger.Log("Speech", $"Backend '{name}' init failed: {PrismInterop.GetErrorString(err)}");
        PrismInterop.prism_backend_free(handle);
        return false;
    }

    // Variant of CreateAndInitBackend used when _backend is already non-null and we
    // want to set up _backendName / _backendFeatures (called under _backendLock).
    private unsafe bool FinishBackendInit_Locked()
    {
        var name = PrismInterop.GetBackendName(_backend);
        var err = PrismInterop.prism_backend_initialize(_backend);
        switch (err)
        {
            case PrismError.Ok:
            case PrismError.AlreadyInitialized:
                _backendName = name;
                _backendFeatures = PrismInterop.prism_backend_get_features(_backend);
                // Look up the registry id by name; stays 0 if no match.
                _backendId = 0;
                for (nuint i = 0, n = PrismInterop.prism_registry_count(_context); i < n; i++)
                {
                    var candId = PrismInterop.prism_registry_id_at(_context, i);
                    if (PrismInterop.GetRegistryName(_context, candId) == name)
                    { _backendId = candId; break; }
                }
                return true;
            default:
                Logger.Log("Speech", $"Backend '{name}' init failed: {PrismInterop.GetErrorString(err)}");
                PrismInterop.prism_backend_free(_backend);
                _backend = 0;
                return false;
        }
    }

    public void ApplyVoiceAndParamsFromSettings()
    {
        nint backend; ulong features;
        lock (_backendLock) { backend = _backend; features = _backendFeatures; }
        if (backend == 0) return;

        if (Supports(features, FeatureSupportsVoice) &&
            !string.IsNullOrEmpty(Logger.Settings.SpeechVoice))
        {
            // The saved voice is matched by exact name, and the backend's current index for that
            // name is applied. If no name matches, the backend's voice is left unchanged.
            var idx = FindVoiceIndexByName(backend, features, Logger.Settings.SpeechVoice);
            if (idx is not null)
            {
                var err = PrismInterop.prism_backend_set_voice(backend, idx.Value);
                if (err != PrismError.Ok)
                    Logger.Log("Speech", $"set_voice('{Logger.Settings.SpeechVoice}') failed: {PrismInterop.GetErrorString(err)}");
            }
        }
        if (Supports(features, FeatureSetRate))
        {
            // The percent is clamped to 1..100, then scaled to 0.01..1.0. For example, 50 → 0.5, 0
            // → 0.01, and 150 → 1.0.
            var rate = Math.Clamp(Logger.Settings.SpeechRatePercent, 1, 100) / 100.0f;
            var err = PrismInterop.prism_backend_set_rate(backend, rate);
            if (err != PrismError.Ok) Logger.Log("Speech", $"set_rate({rate}) failed: {PrismInterop.GetErrorString(err)}");
        }
        if (Supports(features, FeatureSetVolume))
        {
            // Same mapping as rate. A saved volume of 0 is raised to 1 and becomes 0.01, so volume
            // never reaches zero through this path.
            var vol = Math.Clamp(Logger.Settings.SpeechVolumePercent, 1, 100) / 100.0f;
            var err = PrismInterop.prism_backend_set_volume(backend, vol);
            if (err != PrismError.Ok) Logger.Log("Speech", $"set_volume({vol}) failed: {PrismInterop.GetErrorString(err)}");
        }
    }

    /// <summary>
    /// True if any bit of flag is set in features. Pass one flag at a time to test a single
    /// capability.
    /// </summary>
    public static bool Supports(ulong features, ulong flag) => (features & flag) != 0;

    public unsafe IReadOnlyList<string> EnumerateVoices()
    {
        var list = new List<string>();
        nint backend;
        ulong features;
        lock (_backendLock) { backend = _backend; features = _backendFeatures; }
        if (backend == 0) return list;

        if (!Supports(features, FeatureSupportsGetVoices)) return list;

        // Refresh the voice catalog if the backend supports it, so the list reflects
        // voices added or removed since startup.
        if (Supports(features, FeatureSupportsRefreshVoices))
        {
            // The refresh happens before counting, so the indices below refer to the refreshed
            // catalog.
            var refreshErr = PrismInterop.prism_backend_refresh_voices(backend);
            // NotImplemented is expected for some backends; the known catalog is still valid.
            if (refreshErr != PrismError.Ok && refreshErr != PrismError.NotImplemented)
                Logger.Log("Speech", $"refresh_voices: {PrismInterop.GetErrorString(refreshErr)}");
        }

        var err = PrismInterop.prism_backend_count_voices(backend, out var n);
        if (err != PrismError.Ok) return list;
        for (nuint i = 0; i < n; i++)
        {
            // A null name gets a positional placeholder, so the list length still equals the
            // backend's voice count.
            var name = PrismInterop.GetVoiceName(backend, i) ?? $"voice#{i}";
            list.Add(name);
        }
        return list;
    }

    public string? GetCurrentVoiceName()
    {
        nint backend;
        ulong features;
        lock (_backendLock) { backend = _backend; features = _backendFeatures; }
        if (backend == 0) return null;
        if (!Supports(features, FeatureSupportsGetVoice)) return null;
        var err = PrismInterop.prism_backend_get_voice(backend, out var idx);
        if (err != PrismError.Ok) return null;
        return PrismInterop.GetVoiceName(backend, idx);
    }

    private static unsafe nuint? FindVoiceIndexByName(nint backend, ulong features, string name)
    {
        if (!Supports(features, FeatureSupportsGetVoices)) return null;
        var err = PrismInterop.prism_backend_count_voices(backend, out var count);
        if (err != PrismError.Ok) return null;
        for (nuint i = 0; i < count; i++)
        {
            var candName = PrismInterop.GetVoiceName(backend, i);
            if (candName == name) return i;
        }
        return null;
    }

    public void Dispose()
    {
        lock (_backendLock)
        {
            if (_backend != 0)
            {
                // Stop before free, so no utterance is still playing on a handle that is being
                // released.
                PrismInterop.prism_backend_stop(_backend);
                PrismInterop.prism_backend_free(_backend);
                _backend = 0;
            }
        }
        if (_context != 0)
        {
            PrismInterop.prism_shutdown(_context);
            _context = 0;
        }
        // Cleared last, after the native context is shut down.
        Instance = null;
        Logger.Log("Speech", "Speech shutdown");
    }

    private readonly record struct SpeechRequest(string Text, bool Interrupt, object? Owner);
}
