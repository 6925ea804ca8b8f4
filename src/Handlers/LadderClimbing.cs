/*
 * Locates the native ladder start function and per-frame climbing update near the player update,
 * and hooks both to announce climbs starting and finishing. Start runs the original and, when the
 * low byte of the result is nonzero, reads the climb state and records it as active if it is in
 * phase 1. While a climb is active, Update reads the state before and after the original runs. It
 * drops the climb when its identity, system or field epoch changes, and announces completion when
 * the state returns to phase 0 with kind and index -1. Read checks the system's identity and value
 * ranges before building an Observation.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class LadderClimbing : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong StartDelegate(nint system, nint selection);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UpdateDelegate(nint system, float dt);

    private readonly NativeMenuMemory _memory = new(nameof(LadderClimbing), false);
    private IHook<StartDelegate>? _start;
    private IHook<UpdateDelegate>? _update;
    private Observation? _active;
    /// <summary>
    /// Down is true when the byte at 460 is 0. Epoch ties an observation to the field-ready epoch
    /// in which it was read.
    /// </summary>
    internal readonly record struct Observation(nuint System, int Epoch, int Kind, int Index, bool Down, int Phase);

    internal static (nuint Start, nuint Update) ResolveFunctions(nuint playerUpdate)
    {
        // Start is the single callee of the player update whose code contains all four of these
        // dwords, three of which are offsets Read uses.
        nuint start = Resolver.UniqueCallee("ladder.start", playerUpdate,
            static fn => new uint[] { 452, 460, 464, 632 }.All(word => GameImage.FunctionContainsDword(fn, word)));
        // Update is found one level up: the only caller of the player update, then its only callee
        // containing this second set of dwords.
        nuint fieldUpdate = Resolver.UniqueCaller("ladder.fieldUpdate", playerUpdate);
        nuint update = Resolver.UniqueCallee("ladder.update", fieldUpdate,
            static fn => new uint[] { 452, 456, 464, 632 }.All(word => GameImage.FunctionContainsDword(fn, word)));
        return (start, update);
    }

    internal bool Install(IReloadedHooks hooks)
    {
        var functions = ResolveFunctions(MovementGate.PlayerUpdateFunction);
        // A zero address means resolution failed, and no hook is created.
        if (functions.Start == 0 || functions.Update == 0) return false;
        // If creating or enabling a hook throws, Dispose disables whichever hook already exists.
        try
        {
            _start = hooks.CreateHook<StartDelegate>(Start, (long)Resolver.HookTarget(functions.Start));
            _update = hooks.CreateHook<UpdateDelegate>(Update, (long)Resolver.HookTarget(functions.Update));
            _start.Activate(); _start.Enable();
            _update.Activate(); _update.Enable();
            Logger.Log(nameof(LadderClimbing), "installed native climbing start and completion observers");
            return true;
        }
        catch (Exception exception) { Logger.Log(nameof(LadderClimbing), "installation failed: " + exception.Message); Dispose(); return false; }
    }

    private ulong Start(nint system, nint selection)
    {
        // The original runs first and its result is returned unchanged. Exceptions from observing
        // are caught so that result still reaches the game.
        ulong result = _start!.OriginalFunction(system, selection);
        try
        {
            if ((result & 0xff) != 0 && Read(system) is { } state) Started(state);
        }
        catch (Exception exception) { _memory.Fail("start.exception: " + exception.Message); }
        return result;
    }

    private void Update(nint system, float dt)
    {
        // The state before the update is read only while a climb is active; otherwise both reads
        // are skipped.
        Observation? before = null;
        try { if (_active is not null) before = Read(system); }
        catch (Exception exception) { _memory.Fail("before.exception: " + exception.Message); }
        _update!.OriginalFunction(system, dt);
        // A failure here clears the active climb so that stale state cannot later announce a
        // finish.
        try { if (_active is not null) Updated(before, Read(system)); }
        catch (Exception exception) { _active = null; _memory.Fail("after.exception: " + exception.Message); }
    }

    private Observation? Read(nint system)
    {
        using var scope = _memory.BeginReadScope();
        if (!FieldReady.IsReady || !FieldLadders.IsSystem(system)
            || !_memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out nint scene, "scene")
            || !_memory.Pointer(scene, 3368, out nint data, "fieldData"))
        {
            return null;
        }
        // The system pointer must equal field data + 8896, where the field data comes from the
        // scene global at offset 3368.
        if (data + 8896 != system) { _memory.Fail("system.identity"); return null; }
        if (!_memory.Read<int>(system, 452, out int kind, "climb.kind")
            || !_memory.Read<int>(system, 456, out int index, "climb.index")
            || !_memory.Read<byte>(system, 460, out byte up, "climb.up")
            || !_memory.Read<int>(system, 464, out int phase, "climb.phase"))
        {
            return null;
        }
        // Phase 0 is idle and requires kind and index both -1. Phases 1 to 14 require kind 0 or 1
        // and index 0 to 4095. Anything else records a bounds failure.
        if (phase is < 0 or > 14
            || up > 1 || (phase == 0
                ? kind != -1 || index != -1
                : kind is < 0 or > 1
                  || index is < 0 or >= 4096))
        {
            _memory.Fail("climb.stateBounds");
            return null;
        }
        return new Observation((nuint)system, FieldReady.ReadyEpoch, kind, index, up == 0, phase);
    }

    internal void Started(Observation state)
    {
        // Only phase 1 counts as a start, and a repeated start for the same climb is not announced
        // again.
        if (state.Phase != 1) return;
        if (_active is { } active && SameClimb(active, state)) return;
        _active = state;
        NativeAnnouncements.Post(ModText.Get("ClimbingStarted"), true);
        Logger.Log(nameof(LadderClimbing), $"started: kind={state.Kind}, index={state.Index}, down={state.Down}");
    }

    internal void Updated(Observation? before, Observation? after)
    {
        // The climb is dropped silently unless both reads succeeded, the before state matches the
        // active climb in phases 1 to 14, and the after state is on the same system and epoch.
        if (_active is not { } active || before is not { } beforeState || after is not { } afterState
            || !SameClimb(active, beforeState) || beforeState.Phase is < 1 or > 14
            || afterState.System != active.System || afterState.Epoch != active.Epoch)
        {
            _active = null;
            return;
        }
        // A return to idle announces the finish. Otherwise the climb stays active only while it
        // still matches the same climb.
        if (afterState.Phase == 0 && afterState.Kind == -1
            && afterState.Index == -1)
        {
            _active = null;
            NativeAnnouncements.Post(ModText.Get("ClimbingFinished"), false);
            Logger.Log(nameof(LadderClimbing), "finished");
        }
        else if (!SameClimb(active, afterState)) _active = null;
    }

    /// <summary>
    /// Phase is left out, so moving through phases 1 to 14 still counts as the same climb.
    /// </summary>
    private static bool SameClimb(Observation a, Observation b) =>
        a.System == b.System && a.Epoch == b.Epoch && a.Kind == b.Kind && a.Index == b.Index && a.Down == b.Down;

    public void Dispose() { _start?.Disable(); _update?.Disable(); _active = null; }
}
