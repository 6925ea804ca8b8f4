/*
 * Replaces the game's music during a digivolution sequence with the track chosen through the
 * selection callback. Start checks the parent and its direction object, then sets a thread-static
 * Scope for the game's own start call. StartDirection arms that scope at cue offset 0x68, so
 * PlayCue swallows the matching cue and marks it Suppressed, after which Start plays the
 * replacement and records _playback. SecondStage swallows the later cue through offset 0x6C.
 * Finish and Resume stop the track when the game resumes music for the finishing owner, and
 * Cleanup restores the game's music if the direction is torn down. Install must run before any of
 * this.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeEvolutionMusic
{
    private readonly NativeMenuMemory _memory = new("NativeEvolutionMusic");
    private readonly NativeMusicAnchors.Evolution _anchors;
    private readonly Func<int> _selection;
    private readonly Func<int, bool> _available;
    private readonly Func<bool> _canReplace;
    private readonly NativeMusicAudio.Play _play;
    private readonly NativeMusicAudio.Stop _stop;
    private readonly NativeMusicAudio.Reason _resume;
    private readonly List<IHook<NativeCategoryList.Build>> _hooks = [];
    private IHook<Cue> _cue = null!;
    private IHook<Stage> _stage = null!;
    private IHook<NativeMusicAudio.Reason> _resumeHook = null!;
    /// <summary>
    /// Non-null only from the moment a replacement track is started until Resume or Restore drops
    /// it.
    /// </summary>
    private Playback? _playback;
    /// <summary>
    /// Thread-static, so the context reaches only hooked calls made on the same thread inside the
    /// original function. Each hook restores the previous value in finally.
    /// </summary>
    [ThreadStatic] private static Scope? _scope;
    [ThreadStatic] private static nint _finishingOwner;

    internal bool Active => _playback is not null;

    internal NativeEvolutionMusic(NativeMusicAnchors.Evolution anchors, Func<int> selection, Func<int, bool> available, Func<bool> canReplace,
        NativeMusicAudio.Play play, NativeMusicAudio.Stop stop, NativeMusicAudio.Reason resume) =>
        (_anchors, _selection, _available, _canReplace, _play, _stop, _resume) =
        (anchors, selection, available, canReplace, play, stop, resume);

    internal void Install(IReloadedHooks hooks, nuint resumeAddress)
    {
        // The lambdas read _cue and _stage at call time, so OriginalFunction is taken from the
        // hook after it has been assigned.
        _cue = hooks.CreateHook<Cue>((sound, fade, volume, source, flag) => PlayCue(sound, fade, volume, source, flag, _cue.OriginalFunction), (long)_anchors.PlayCue);
        _stage = hooks.CreateHook<Stage>((direction, skipped) => SecondStage(direction, skipped, _stage.OriginalFunction), (long)_anchors.SecondStage);
        _resumeHook = hooks.CreateHook<NativeMusicAudio.Reason>((reason, fade, owner) => Resume(reason, fade, owner, _resumeHook.OriginalFunction), (long)resumeAddress);
        _cue.Activate(); _cue.Enable(); _stage.Activate(); _stage.Enable(); _resumeHook.Activate(); _resumeHook.Enable();
        HookPath(hooks, _anchors.Cleanup, Cleanup);
        HookPath(hooks, _anchors.ParentFinish, Finish);
        HookPath(hooks, _anchors.Start, StartDirection);
        HookPath(hooks, _anchors.ParentStart, Start);
    }

    internal void Disable()
    {
        // Throws while a track is playing, because removing the hooks then would leave nothing to
        // stop it or resume the game's music.
        if (Active) throw new InvalidOperationException("Finish digivolution before unloading its music extension");
        for (int i = _hooks.Count - 1; i >= 0; i--) _hooks[i].Disable();
        _resumeHook?.Disable(); _stage?.Disable(); _cue?.Disable();
    }

    internal void Start(nint owner, NativeCategoryList.Build original)
    {
        Playback? started = null;
        try
        {
            var selection = _selection();
            using var _ = _memory.BeginReadScope();
            // A new playback is prepared only when none is active, the selection is non-negative
            // and the owner's direction object passes validation.
            if (_playback is null && selection >= 0 && Parent(owner, out var direction)) started = new(owner, direction, selection);
        }
        catch (Exception error) { _memory.Fail("evolution.prepare: " + error.Message); }
        var previous = _scope;
        try
        {
            // Offset 0 keeps PlayCue from matching until StartDirection arms the scope for this
            // direction.
            if (started is not null) _scope = new(this, started, 0);
            original(owner);
            // If no cue was swallowed, the game's own music played, so nothing is started.
            if (started is null || !started.Suppressed) return;
            _playback = started;
            _play(started.Sound, 0, 0, 0, 0);
            started.Playing = true;
            Logger.Debug("NativeMusic", "Evolution music started: " + started.Sound);
        }
        catch (Exception error)
        {
            _memory.Fail("evolution.start: " + error.Message);
            // A failure after the cue was swallowed goes through Restore, which acts only once
            // _playback has been set.
            if (started is not null && started.Suppressed) Restore();
        }
        finally { _scope = previous; }
    }

    internal void StartDirection(nint direction, NativeCategoryList.Build original)
    {
        var scope = _scope;
        try
        {
            // The scope is cleared first, so a cue played inside this call is swallowed only when
            // every check on the next line passes.
            _scope = null;
            try
            {
                // The scope is armed only when it belongs to this instance and this direction, the
                // direction is still valid, and both callbacks allow the replacement.
                if (scope?.Extension == this && scope.Playback.Direction == direction && Direction(direction) && _canReplace() && _available(scope.Playback.Sound))
                    _scope = scope with { CueOffset = 0x68 };
            }
            catch (Exception error) { _memory.Fail("evolution.prepareDirection: " + error.Message); }
            original(direction);
        }
        finally { _scope = scope; }
    }

    internal uint PlayCue(int sound, int fade, int volume, ulong source, byte flag, Cue original)
    {
        try
        {
            // A cue matches only with fade 0, volume 100 and source 0, and with flag 0 at offset
            // 0x68 or flag 1 at 0x6C. The sound must equal the int stored at that offset in the
            // direction object.
            if (_scope is { Extension: var extension } scope && extension == this && scope.CueOffset is 0x68 or 0x6C && fade is 0 && volume is 100 && source is 0 &&
                flag == (scope.CueOffset is 0x6C ? 1 : 0) && _memory.Read(scope.Playback.Direction, scope.CueOffset, out int expected, "evolution.musicCue") &&
                sound is >= 0 && sound == expected)
            {
                scope.Playback.Suppressed = true;
                // Returns uint.MaxValue in place of the game's result, without calling the
                // original.
                return uint.MaxValue;
            }
        }
        catch (Exception error) { _memory.Fail("evolution.cue: " + error.Message); }
        return original(sound, fade, volume, source, flag);
    }

    internal void SecondStage(nint direction, byte skipped, Stage original)
    {
        var scope = _scope;
        try
        {
            _scope = null;
            // Arms offset 0x6C only while this instance's track is playing for this same
            // direction.
            if (_playback is { Playing: true, Direction: var owned } playback && owned == direction && Direction(direction))
                _scope = new(this, playback, 0x6C);
            original(direction, skipped);
        }
        finally { _scope = scope; }
    }

    internal void Finish(nint owner, NativeCategoryList.Build original)
    {
        var previous = _finishingOwner;
        // Records the owner being finished, so that Resume can tell the game's resume request for
        // it apart from others.
        try { _finishingOwner = owner; original(owner); }
        finally { _finishingOwner = previous; }
    }

    internal void Resume(uint reason, int fade, ulong owner, NativeMusicAudio.Reason original)
    {
        // A reason-11 resume with owner 0 while the playback's owner finishes drops the
        // replacement and stops it before the game's resume runs.
        if (reason is 11 && owner is 0 && _playback is { } playback && playback.Owner == _finishingOwner)
        {
            _playback = null;
            _stop(0, 0);
        }
        original(reason, fade, owner);
    }

    internal void Cleanup(nint direction, NativeCategoryList.Build original)
    {
        // The original always runs, even when restoring throws.
        try { if (_playback?.Direction == direction) Restore(); }
        catch (Exception error) { _memory.Fail("evolution.cleanup: " + error.Message); }
        finally { original(direction); }
    }

    private void Restore()
    {
        if (_playback is null) return;
        // Cleared before stopping, so a second call returns at once.
        _playback = null;
        _stop(0, 0);
        _resume(11, 0, 0);
    }

    private bool Parent(nint owner, out nint direction)
    {
        direction = 0;
        // A vftable that differs from the anchored class is reported through Fail and rejected.
        // The direction pointer is read at 0xb0.
        if (!_memory.Read(owner, 0, out nuint type, "evolution.parentType") || type != _anchors.Class.Vftable && !_memory.Fail("evolution.parentTypeMismatch") ||
            !_memory.Pointer(owner, 0xb0, out direction, "evolution.direction")) return false;
        return Direction(direction);
    }

    private bool Direction(nint direction)
    {
        using var _ = _memory.BeginReadScope();
        // Requires 0x350 readable bytes and stage callbacks at 24 and 32 that equal the anchored
        // ones. The kind at 88 must then be 0 or 3.
        if ((!SafeMemory.IsReadable(direction, 0x350) && !_memory.Fail("evolution.directionExtent")) ||
            !_memory.Read(direction, 24, out nuint first, "evolution.firstCallback") || first != _anchors.FirstStageCallback && !_memory.Fail("evolution.firstCallbackMismatch") ||
            !_memory.Read(direction, 32, out nuint second, "evolution.secondCallback") || second != _anchors.SecondStageCallback && !_memory.Fail("evolution.secondCallbackMismatch"))
            return false;
        return _memory.Read(direction, 88, out int kind, "evolution.kind") && kind is 0 or 3;
    }

    private void HookPath(IReloadedHooks hooks, nuint address, Action<nint, NativeCategoryList.Build> callback)
    {
        IHook<NativeCategoryList.Build> hook = null!;
        // The lambda reads hook when it runs, which is after CreateHook has assigned it.
        hook = hooks.CreateHook<NativeCategoryList.Build>(owner => callback(owner, hook.OriginalFunction), (long)address);
        _hooks.Add(hook); hook.Activate(); hook.Enable();
    }

    private sealed class Playback(nint owner, nint direction, int sound)
    {
        internal nint Owner { get; } = owner;
        internal nint Direction { get; } = direction;
        internal int Sound { get; } = sound;
        /// <summary>
        /// Set by PlayCue once the game's cue was swallowed. Playing is set only after the
        /// replacement was started.
        /// </summary>
        internal bool Suppressed;
        internal bool Playing;
    }

    /// <summary>
    /// Created with `with`, so changing CueOffset never alters the scope that a caller restores.
    /// </summary>
    private sealed record Scope(NativeEvolutionMusic Extension, Playback Playback, int CueOffset);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate uint Cue(int sound, int fade, int volume, ulong source, byte flag);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate void Stage(nint direction, byte skipped);
}
