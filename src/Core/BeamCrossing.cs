/*
 * Watches a native beam-crossing sequence and announces when it starts and finishes. It finds
 * three native functions by walking the call graph from the player update and checking each
 * candidate's code, then hooks them. The Start, Input and Update hooks call the original first
 * (Update also reads before it), then turn the crossing system's memory into an Observation
 * through Read. Started and Updated keep `_active` and `_identity` in step, and Retire clears them
 * together with `Current`. Sample runs from a field-frame callback: it takes the system pointer
 * Input left that frame and publishes `Current` only while that same crossing is still active.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Handlers;
using Iced.Intel;
using Reloaded.Hooks.Definitions;
using Mnemonic = Iced.Intel.Mnemonic;

namespace EVROTEC.Accessibility.Core
{
    internal sealed class BeamCrossing : IDisposable
    {
        /// <summary>
        /// Every native read goes through this helper, and each rejected check is reported through
        /// its Fail with a short tag.
        /// </summary>
        private readonly NativeMenuMemory _memory = new("BeamCrossing", false);
        private IHook<StartDelegate> _start;
        private IHook<UpdateDelegate> _update;
        private IHook<InputDelegate> _input;
        /// <summary>
        /// The crossing being tracked, or null when there is none; Started sets it and Retire
        /// clears it.
        /// </summary>
        private Observation? _active;
        /// <summary>
        /// Input writes this and the next Sample takes it and resets it to zero, so `Current` is
        /// published only on frames where crossing input reached the hook.
        /// </summary>
        private nint _inputSystem;
        private string _identity = "";
        /// <summary>
        /// Started increments this, so two crossings with the same system, epoch and endpoints
        /// still get different identities.
        /// </summary>
        private long _sequence;
        private bool _installed;
        /// <summary>
        /// Sample clears this on every call, and Retire clears it too.
        /// </summary>
        internal static Destination Current { get; private set; }
        /// <summary>
        /// A null identity yields false; the prefix matches the one Started builds.
        /// </summary>
        internal static bool IsDestination(string identity)
            => identity?.StartsWith("beam:", StringComparison.Ordinal) ?? false;

        /// <summary>
        /// The start owner is a callee of playerUpdate that calls a start-signature function. The
        /// input owner calls an IsInputSetter match. The update owner is a callee of playerUpdate's
        /// single caller. Each final function is then picked from its owner.
        /// </summary>
        internal static (nuint Start, nuint Update, nuint Input) ResolveFunctions(nuint playerUpdate)
        {
            nuint startOwner = Resolver.UniqueCallee("beam.startOwner", playerUpdate, fn =>
                GameImage.DirectCallTargets(fn).Any(IsStartFunction));
            nuint inputOwner = Resolver.UniqueCallee("beam.inputOwner", playerUpdate, fn =>
                GameImage.DirectCallSites(fn, true).Any(call => IsInputSetter(call.Target)));
            nuint fieldUpdate = Resolver.UniqueCaller("beam.fieldUpdate", playerUpdate);
            nuint updateOwner = Resolver.UniqueCallee("beam.updateOwner", fieldUpdate, fn =>
                GameImage.DirectCallTargets(fn).Any(IsUpdateFunction));
            // Input stays zero when the RVA lookup fails or the match count is not exactly one,
            // and Install then refuses to hook.
            nuint input = 0;
            if (GameImage.TryToRva(inputOwner, out uint inputOwnerRva))
            {
                // Distinct makes a setter called from several sites count once.
                uint[] matches = GameImage.DirectCallSites(inputOwnerRva, true)
                    .Select(call => call.Target).Distinct().Where(IsInputSetter).ToArray();
                if (matches.Length == 1) input = GameImage.ToVa(matches[0]);
                else Logger.Log("BeamCrossing", $"input setter unavailable: {matches.Length} matching callees");
            }
            return (Resolver.UniqueCallee("beam.start", startOwner, IsStartFunction),
                Resolver.UniqueCallee("beam.update", updateOwner, IsUpdateFunction), input);
        }

        /// <summary>
        /// Decodes at most 12 instructions, and each one must fit one of the expected shapes. For
        /// example, "cmp dword [rcx+178h],0; je L; movups xmm0,[rdx]; mov byte [rcx+180h],1; movups
        /// [rcx+190h],xmm0; L: ret" passes. Any unmatched instruction rejects the function at once.
        /// </summary>
        internal static bool IsInputSetter(uint function)
        {
            // Checks both ends of the 64-byte window before copying from it.
            if (!GameImage.IsExecutable(function) || !GameImage.IsExecutable(function + 63)) return false;
            byte[] code = new byte[64];
            Marshal.Copy((nint)GameImage.ToVa(function), code, 0, code.Length);
            Decoder decoder = Decoder.Create(64, new ByteArrayCodeReader(code));
            // Sets the decoder's IP to the real address so NearBranchTarget and instruction.IP can
            // be compared.
            decoder.IP = GameImage.ToVa(function);
            bool phaseCompared = false, heldFlagStored = false, axisStored = false;
            Iced.Intel.Register vectorRegister = Iced.Intel.Register.None;
            ulong exitTarget = 0;
            // The phase offset is the same one Input and Read read.
            const uint Phase = 0x178, Held = 0x180, AxisSign = 0x190;
            for (int i = 0; i < 12; i++)
            {
                Instruction instruction = decoder.Decode();
                // A ret passes only if it is the je target and all three stores were seen; a ret
                // anywhere else fails.
                if (instruction.Mnemonic == Mnemonic.Ret) return phaseCompared && heldFlagStored && axisStored && instruction.IP == exitTarget;
                if (instruction.Mnemonic == Mnemonic.Cmp && instruction.Op0Kind == OpKind.Memory
                    && instruction.MemoryBase == Iced.Intel.Register.RCX
                    && instruction.MemoryIndex == Iced.Intel.Register.None
                    && instruction.MemoryDisplacement64 == Phase && instruction.MemorySize == MemorySize.UInt32
                    && instruction.Op1Kind is OpKind.Immediate32 or OpKind.Immediate8to32 && instruction.Immediate32 == 0)
                    phaseCompared = true;
                else if (instruction.Mnemonic == Mnemonic.Je && phaseCompared && !heldFlagStored)
                    exitTarget = instruction.NearBranchTarget;
                else if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Memory
                    && instruction.MemoryBase == Iced.Intel.Register.RCX
                    && instruction.MemoryIndex == Iced.Intel.Register.None
                    && instruction.MemoryDisplacement64 == Held && instruction.Op1Kind == OpKind.Immediate8 && instruction.Immediate8 == 1)
                    heldFlagStored = true;
                else if (instruction.Mnemonic == Mnemonic.Movups
                    && instruction.Op1Kind == OpKind.Memory
                    && instruction.MemoryBase == Iced.Intel.Register.RDX
                    && instruction.MemoryIndex == Iced.Intel.Register.None
                    && instruction.MemoryDisplacement64 == 0)
                    vectorRegister = instruction.Op0Register;
                else if (instruction.Mnemonic == Mnemonic.Movups && instruction.Op0Kind == OpKind.Memory
                    && instruction.MemoryBase == Iced.Intel.Register.RCX
                    && instruction.MemoryIndex == Iced.Intel.Register.None
                    && instruction.MemoryDisplacement64 == AxisSign
                    && vectorRegister != Iced.Intel.Register.None && instruction.Op1Register == vectorRegister)
                    axisStored = true;
                else return false;
            }
            // Twelve instructions without a ret counts as no match.
            return false;
        }

        internal bool Install(IReloadedHooks hooks)
        {
            var functions = ResolveFunctions(MovementGate.PlayerUpdateFunction);
            // If any function is unresolved, it returns before creating a hook.
            if (functions.Start == 0 || functions.Update == 0 || functions.Input == 0) return false;
            try
            {
                _start = hooks.CreateHook<StartDelegate>(Start, (long)Resolver.HookTarget(functions.Start));
                _update = hooks.CreateHook<UpdateDelegate>(Update, (long)Resolver.HookTarget(functions.Update));
                _input = hooks.CreateHook<InputDelegate>(Input, (long)Resolver.HookTarget(functions.Input));
                MovementGate.AddFieldFrameCallback(Sample, -15);
                // `_installed` is set before enabling so that hooks firing straight away already
                // act.
                _installed = true;
                _start.Activate();
                _start.Enable();
                _update.Activate();
                _update.Enable();
                _input.Activate();
                _input.Enable();
                Logger.Log("BeamCrossing", "installed native start, input and completion observers");
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("BeamCrossing", "installation failed: " + exception.Message);
                // Dispose disables whichever hooks were created and clears all tracking.
                Dispose();
                return false;
            }
        }

        private void Start(nint system, int index)
        {
            // The original runs first so Read sees the state it wrote; exceptions are caught here
            // and never reach the native caller.
            _start.OriginalFunction(system, index);
            try
            {
                if (_installed && Read(system) is Observation state)
                    Started(state);
            }
            catch (Exception exception) { _memory.Fail("start.exception: " + exception.Message); }
        }

        private void Input(nint system, nint direction)
        {
            _input.OriginalFunction(system, direction);
            try
            {
                // Phases 1 to 7 mean a crossing is in progress; 0 is idle.
                if (_installed && _memory.Read<int>(
                        system, 0x178, out int phase, "input.phase") && phase is >= 1 and <= 7)
                {
                    _inputSystem = system;
                    MovementGate.RecordCrossingInput();
                }
            }
            catch (Exception exception) { _memory.Fail("input.exception: " + exception.Message); }
        }

        private void Update(nint system, float dt)
        {
            // If the read before the original fails, `before` stays null, and Updated then retires
            // the crossing.
            Observation? before = null;
            try { if (_active != null) before = Read(system); }
            catch (Exception exception) { _memory.Fail("before.exception: " + exception.Message); }
            _update.OriginalFunction(system, dt);
            try { if (_active != null) Updated(before, Read(system)); }
            catch (Exception exception) { Retire(); _memory.Fail("after.exception: " + exception.Message); }
        }

        internal void Sample(bool operated)
        {
            nint system = _inputSystem;
            _inputSystem = 0;
            Current = null;
            // Example: on a frame where Input did not fire, `system` is 0, so it returns and
            // `Current` stays null.
            if (!_installed || !operated || !FieldReady.IsReady || system == 0 || Read(system) is not { Phase: > 0 } state)
                return;
            if (_active is not Observation active || !SameCrossing(active, state)) return;
            Current = new Destination(_identity, state.EndPosition);
        }

        /// <summary>
        /// Reaches the system through the scene global and its field data, and rejects a system
        /// that is not at data+0x1e00. Phase 0 yields a snapshot with default positions. Otherwise
        /// it needs the loaded flag, distinct in-range endpoints and finite, distinct positions.
        /// </summary>
        internal Observation? Read(nint system)
        {
            using var readScope = _memory.BeginReadScope();
            if (!FieldReady.IsReady || !FieldWallTraversal.IsSystem(system)
                || !_memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out nint scene, "scene")
                || !_memory.Pointer(scene, 0xd28, out nint data, "fieldData")) return null;
            if (data + 0x1e00 != system) { _memory.Fail("system.identity"); return null; }
            if (!_memory.Read<int>(system, 0x178, out int phase, "crossing.phase")
                || !_memory.Read<int>(system, 0x17c, out int start, "crossing.start")
                || !_memory.Read<int>(system, 0x1b8, out int end, "crossing.end")) return null;
            if (phase is < 0 or > 7) { _memory.Fail("crossing.phaseBounds"); return null; }
            if (phase == 0) return new Observation((nuint)system, FieldReady.ReadyEpoch, start, end, phase, default, default);
            if (!_memory.Read<byte>(system, 0x174, out byte loaded, "system.loaded") || loaded == 0
                || !_memory.Vector(system, 0x110, 0xf0, 0x1000, out nint entries, out int count, "system.entries")) return null;
            // Example: with count 5, start 4 and end 0 pass, but end 5, a negative index or start
            // equal to end fail.
            if (start < 0 || start >= count || end < 0 || end >= count || start == end)
            {
                _memory.Fail("crossing.endpointBounds");
                return null;
            }
            // Entries are 0xf0 bytes apart with the position at +0x40, so start 2 reads from
            // entries+0x1e0+0x40.
            if (!_memory.Read(entries + (nint)start * 0xf0, 0x40, out Vector3 from, "crossing.from")
                || !_memory.Read(entries + (nint)end * 0xf0, 0x40, out Vector3 to, "crossing.to")) return null;
            // Identical endpoints would give a zero-length crossing, so they are rejected like
            // non-finite ones.
            if (!Finite(from) || !Finite(to) || Vector3.DistanceSquared(from, to) <= 0)
            {
                _memory.Fail("crossing.geometry");
                return null;
            }
            return new Observation((nuint)system, FieldReady.ReadyEpoch, start, end, phase, from, to);
        }

        internal void Started(Observation state)
        {
            // A phase-1 start of the crossing already tracked keeps its identity; any other start
            // retires the old crossing first.
            if (state.Phase == 1 && _active is Observation active && SameCrossing(active, state)) return;
            Retire();
            _active = state;
            MovementGate.NavigationContextChanged();
            // Example identity: system 0x1A2B, epoch 3, endpoints 0 and 4, sequence 1 give
            // "beam:1A2B:3:0:4:1".
            _identity = $"beam:{state.System:X}:{state.Epoch}:{state.Start}:{state.End}:{++_sequence}";
            NativeAnnouncements.Post(ModText.Get("CrossingStarted"), true, null);
            Logger.Log("BeamCrossing", $"started: {state.Start} to {state.End}, " +
                $"from={state.StartPosition}, to={state.EndPosition}");
        }

        internal void Updated(Observation? before, Observation? after)
        {
            if (_active is not Observation active) return;
            // Ends tracking without an announcement when `before` was idle, `after` is unreadable,
            // or either one is a different crossing.
            if (before is not { Phase: > 0 } || after is not Observation observed
                || !SameCrossing(active, before.Value) || !SameCrossing(active, observed)) { Retire(); return; }
            // A phase-0 snapshot still carries the endpoints read from memory, so SameCrossing can
            // match it and the finish is announced.
            if (observed.Phase == 0)
            {
                Retire();
                NativeAnnouncements.Post(ModText.Get("CrossingFinished"), false, null);
                Logger.Log("BeamCrossing", "finished");
            }
        }

        /// <summary>
        /// Safe to call repeatedly: it notifies MovementGate only when a crossing was active, and
        /// it ends the navigator crossing under the old identity before clearing it.
        /// </summary>
        private void Retire()
        {
            if (_active != null) MovementGate.NavigationContextChanged();
            if (_identity.Length != 0) FieldNavigator.Instance?.EndCrossing(_identity);
            _active = null;
            _identity = "";
            Current = null;
        }
        private static bool Finite(Vector3 p)
            => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
        /// <summary>
        /// Phase and positions are ignored, so snapshots from different phases of one crossing
        /// compare equal.
        /// </summary>
        private static bool SameCrossing(Observation a, Observation b)
            => a.System == b.System && a.Epoch == b.Epoch && a.Start == b.Start && a.End == b.End;

        public void Dispose()
        {
            // `_installed` is cleared first so Start, Input and Sample ignore calls made during
            // teardown.
            _installed = false;
            _inputSystem = 0;
            Retire();
            // The null checks allow for an Install that failed before creating every hook.
            _input?.Disable();
            _start?.Disable();
            _update?.Disable();
        }
        /// <summary>
        /// StartPosition and EndPosition are default when Phase is 0.
        /// </summary>
        internal readonly record struct Observation(nuint System, int Epoch, int Start, int End,
            int Phase, Vector3 StartPosition, Vector3 EndPosition);
        internal sealed record Destination(string Identity, Vector3 Position);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void StartDelegate(nint system, int index);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UpdateDelegate(nint system, float dt);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void InputDelegate(nint system, nint direction);
        /// <summary>
        /// True only when every value occurs in the function; an empty list gives true.
        /// </summary>
        internal static bool ContainsDwords(uint fn, params uint[] values)
            => values.All(value => GameImage.FunctionContainsDword(fn, value));
        internal static bool IsStartFunction(uint fn) => ContainsDwords(fn, 0x17c, 0x184, 0x1b0, 0x1b8);
        internal static bool IsUpdateFunction(uint fn) => ContainsDwords(fn, 0x178, 0x180, 0x184, 0x1b8);
    }
}
