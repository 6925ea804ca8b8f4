/*
 * Hooks four native battle functions and turns what they change into spoken announcements posted
 * through NativeAnnouncements. Each detour reads memory, calls the original, then reads again and
 * announces only when the before and after values call for it: HP and SP changes from applied
 * effects and from type-5 slot effects, hit notices by kind, and critical numbers. Install must
 * run first, since CaptureApplication checks memory against the unit and effect vtables it stores.
 * Read failures and exceptions go to the shared NativeMenuMemory through Fail instead of being
 * thrown, so the original function still runs. Dispose disables the hooks in the reverse of
 * install order.
 */
using Iced.Intel;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleEffects : IDisposable
{
    /// <summary>
    /// Shared by every detour for guarded reads and for reporting failures under the
    /// "BattleEffects" name.
    /// </summary>
    private readonly EVROTEC.Accessibility.Core.NativeMenuMemory _memory = new("BattleEffects");
    private IHook<ApplyDelegate>? _apply;
    private IHook<NoticeDelegate>? _notice;
    private IHook<NumberDelegate>? _number;
    private IHook<SlotDelegate>? _slot;
    /// <summary>
    /// Stored by Install; CaptureApplication compares the first word of the effect and of the
    /// owning unit against these before it trusts any other offset.
    /// </summary>
    private nuint _unitVtable, _effectVtable;
    internal static nuint ApplyFunction()
        => EVROTEC.Accessibility.Core.BattleRuntime.ApplyFunction();

    /// <summary>
    /// Takes virtual slot 7 of the class behind the "BattleTimetableSlotDamageUi" global, or 0 when
    /// that class does not resolve; NoticeFunction and NumberFunction both search inside this
    /// function.
    /// </summary>
    internal static nuint DamageSlotFunction()
    {
        var container = EVROTEC.Accessibility.Core.Resolver.Class(EVROTEC.Accessibility.Core.Resolver.Global("BattleTimetableSlotDamageUi"));
        return container?.Virtual(7) ?? 0;
    }

    /// <summary>
    /// Uses the same slot function as NumberFunction but passes 8 where NumberFunction passes 1.
    /// </summary>
    internal static nuint NoticeFunction()
        => EVROTEC.Accessibility.Core.Resolver.CallTarget("battle.hitNotice", DamageSlotFunction(), 8);

    internal static nuint NumberFunction()
        => EVROTEC.Accessibility.Core.Resolver.CallTarget("battle.hitNumber", DamageSlotFunction(), 1);

    /// <summary>
    /// The apply function and both classes are required: if any is missing, the method returns
    /// false and installs no hook. The notice, number and slot hooks are optional, and a zero
    /// target only skips that hook.
    /// </summary>
    public bool Install(IReloadedHooks hooks)
    {
        nuint target = ApplyFunction();
        var unit = EVROTEC.Accessibility.Core.Resolver.Class(EVROTEC.Accessibility.Core.Resolver.Global("BattleUnit"));
        var effect = EVROTEC.Accessibility.Core.Resolver.Class(EVROTEC.Accessibility.Core.Resolver.Global("HitValueData"));
        if (target == 0 || unit is null || effect is null) return false;
        // Both vtables are set before the apply hook is enabled, because the detour compares
        // against them from its first call.
        _unitVtable = unit.Vftable;
        _effectVtable = effect.Vftable;
        _apply = hooks.CreateHook<ApplyDelegate>(Apply, (long)EVROTEC.Accessibility.Core.Resolver.HookTarget(target)).Activate();
        _apply.Enable();
        nuint noticeTarget = NoticeFunction();
        nuint numberTarget = NumberFunction();
        nuint slotTarget = DamageSlotFunction();
        if (noticeTarget != 0)
        {
            _notice = hooks.CreateHook<NoticeDelegate>(Notice, (long)EVROTEC.Accessibility.Core.Resolver.HookTarget(noticeTarget)).Activate();
            _notice.Enable();
        }
        if (numberTarget != 0)
        {
            _number = hooks.CreateHook<NumberDelegate>(Number, (long)EVROTEC.Accessibility.Core.Resolver.HookTarget(numberTarget)).Activate();
            _number.Enable();
        }
        if (slotTarget != 0)
        {
            _slot = hooks.CreateHook<SlotDelegate>(SpecialDamage, (long)EVROTEC.Accessibility.Core.Resolver.HookTarget(slotTarget)).Activate();
            _slot.Enable();
        }
        return true;
    }

    /// <summary>
    /// Announces a hit notice for kinds 1 to 7, but skips kinds 4 to 6 when the side value is 1 or
    /// 3. The text comes only when the 64-bit value at unit offset 38544 is the same after the
    /// original call as before it.
    /// </summary>
    private void Notice(nint unit, int kind)
    {
        string name = "";
        ulong before = 0;
        bool pending = false;
        int side = 0;
        try
        {
            name = EVROTEC.Accessibility.Core.BattleRuntime.Name(_memory, unit);
            // The && chain is ordered so the reads run only for a named unit with a valid kind;
            // any failed read leaves pending false.
            pending = name.Length != 0 && kind is >= 1 and <= 7
                && _memory.Read(unit, 38544, out before, "notice.queueBefore")
                && _memory.Read(unit, 244, out side, "notice.side")
                && !(kind is >= 4 and <= 6 && side is (1 or 3));
        }
        catch (Exception exception) { _memory.Fail($"notice.before: {exception.Message}"); }
        // Runs whatever the pre-read produced, including after an exception.
        _notice!.OriginalFunction(unit, kind);
        try
        {
            if (pending && _memory.Read(unit, 38544, out ulong after, "notice.queueAfter") && after == before)
            {
                // The command id grows in steps of ten per kind; for example, kind 3 gives 90 + 30
                // = 120. An empty command text posts nothing.
                string message = EVROTEC.Accessibility.Core.BattleRuntime.Command(90 + kind * 10);
                if (message.Length != 0) NativeAnnouncements.Post(EVROTEC.Accessibility.Core.MenuText.Join(name, message), false);
            }
        }
        catch (Exception exception) { _memory.Fail($"notice.after: {exception.Message}"); }
    }

    /// <summary>
    /// Watches only descriptors whose int at offset 8 is 1, and posts "BattleCritical" with the
    /// unit name when the value at unit offset 38504 is unchanged by the original call.
    /// </summary>
    private void Number(nint unit, nint descriptor)
    {
        string name = "";
        ulong before = 0;
        bool pending = false;
        try
        {
            name = EVROTEC.Accessibility.Core.BattleRuntime.Name(_memory, unit);
            pending = name.Length != 0 && _memory.Read(descriptor, 8, out int kind, "number.kind")
                && kind == 1 && _memory.Read(unit, 38504, out before, "number.queueBefore");
        }
        catch (Exception exception) { _memory.Fail($"number.before: {exception.Message}"); }
        _number!.OriginalFunction(unit, descriptor);
        try
        {
            if (pending && _memory.Read(unit, 38504, out ulong after, "number.queueAfter") && after == before)
                NativeAnnouncements.Post(EVROTEC.Accessibility.Core.ModText.Format("BattleCritical", name), false);
        }
        catch (Exception exception) { _memory.Fail($"number.after: {exception.Message}"); }
    }

    /// <summary>
    /// Handles slots whose effect pointer (slot offset 24) starts with the int 5. The unit pointer
    /// at slot offset 16 plus 232 gives the same status block that CaptureApplication reads, so HP
    /// and SP deltas are worked out the same way.
    /// </summary>
    private void SpecialDamage(nint slot)
    {
        nint unit = nint.Zero;
        bool pending = false;
        long beforeHp = 0, beforeSp = 0;
        try
        {
            pending = _memory.Pointer(slot, 24, out nint effect, "special.effect")
                && _memory.Read(effect, 0, out int type, "special.kind") && type == 5
                && _memory.Pointer(slot, 16, out unit, "special.unit")
                && EVROTEC.Accessibility.Core.BattleRuntime.Name(_memory, unit).Length != 0
                && CurrentValues(_memory, unit + 232, out beforeHp, out beforeSp);
        }
        catch (Exception exception) { _memory.Fail($"special.before: {exception.Message}"); }
        _slot!.OriginalFunction(slot);
        try
        {
            if (pending && CurrentValues(_memory, unit + 232, out long afterHp, out long afterSp))
            {
                // The name is read again after the call, and nothing is announced if it is now
                // empty.
                string name = EVROTEC.Accessibility.Core.BattleRuntime.Name(_memory, unit);
                if (name.Length == 0) return;
                Announce(name, afterHp - beforeHp, 100);
                Announce(name, afterSp - beforeSp, 101);
            }
        }
        catch (Exception exception) { _memory.Fail($"special.after: {exception.Message}"); }
    }

    /// <summary>
    /// Passes the original call in as a closure, so CaptureApplication owns the before, call and
    /// after sequence and can also run with any other apply action.
    /// </summary>
    private void Apply(nint status, nint effect, byte commit)
        => CaptureApplication(status, effect, commit, () => _apply!.OriginalFunction(status, effect, commit));

    /// <summary>
    /// Here status points 232 bytes into its unit, so the unit vtable and name are read at status -
    /// 232. Capture runs only when commit is nonzero, the byte at effect offset 36 is zero, both
    /// vtables match, and the species int at status offset 0 is positive. Example: HP 120 before
    /// and 95 after gives a delta of -25, announced through "BattleHpDamage" with 25.
    /// </summary>
    internal void CaptureApplication(nint status, nint effect, byte commit, Action apply)
    {
        bool pending = false;
        long beforeHp = 0, beforeSp = 0;
        int species = 0;
        try
        {
            if (commit != 0
                && _memory.Read(effect, 36, out byte processed, "effect.processed") && processed == 0
                && _memory.Read(effect, 0, out nuint effectVtable, "effect.vtable")
                && _memory.Read(status - 232, 0, out nuint unitVtable, "effect.unitVtable"))
            {
                // On a vtable mismatch, the failure is reported and pending stays false, so the
                // apply still runs but nothing is announced.
                if (effectVtable != _effectVtable || unitVtable != _unitVtable) _memory.Fail("effect.typeMismatch");
                else pending = _memory.Read(status, 0, out species, "effect.species") && species > 0
                    && CurrentValues(_memory, status, out beforeHp, out beforeSp);
            }
        }
        catch (Exception exception) { _memory.Fail($"effect.before: {exception.Message}"); }
        // Always called, even when the pre-read threw, so the game's effect is never skipped.
        apply();
        if (!pending) return;
        try
        {
            if (!CurrentValues(_memory, status, out long afterHp, out long afterSp)) return;
            string name = EVROTEC.Accessibility.Core.BattleRuntime.Name(_memory, status - 232);
            if (name.Length == 0) { _memory.Fail("effect.name"); return; }
            Announce(name, afterHp - beforeHp, 100);
            Announce(name, afterSp - beforeSp, 101);
        }
        catch (Exception exception) { _memory.Fail($"effect.after: {exception.Message}"); }
    }

    /// <summary>
    /// HP is the int at 24 plus the int at 28, and SP is the int at 32 plus the int at 36. The sums
    /// are widened to long, so 2,000,000,000 + 500,000,000 gives 2,500,000,000 with no wraparound.
    /// A failed read returns false with both outputs at 0.
    /// </summary>
    internal static bool CurrentValues(EVROTEC.Accessibility.Core.NativeMenuMemory memory, nint status, out long hp, out long sp)
    {
        hp = sp = 0;
        if (!memory.Read(status, 24, out int mainHp, "effect.hp")
            || !memory.Read(status, 28, out int extraHp, "effect.hpExtra")
            || !memory.Read(status, 32, out int mainSp, "effect.sp")
            || !memory.Read(status, 36, out int extraSp, "effect.spExtra")) return false;
        hp = (long)mainHp + extraHp; sp = (long)mainSp + extraSp;
        // && binds tighter than ||, so non-negative totals return true; otherwise the result is
        // whatever Fail returns.
        return hp >= 0 && sp >= 0 || memory.Fail("effect.negativeValues");
    }

    /// <summary>
    /// A zero delta or an empty stat name posts nothing. A gain uses "BattleRecovery". A loss uses
    /// "BattleHpDamage" for stat 100 and "BattleDamage" for any other stat. The amount is always
    /// given as a positive number.
    /// </summary>
    private static void Announce(string name, long delta, int statId)
    {
        string stat = EVROTEC.Accessibility.Core.MenuText.Common(statId);
        if (delta == 0 || stat.Length == 0) return;
        NativeAnnouncements.Post(EVROTEC.Accessibility.Core.ModText.Format(
            delta > 0 ? "BattleRecovery" : statId == 100 ? "BattleHpDamage" : "BattleDamage",
            name, Math.Abs(delta), stat), false);
    }

    public void Dispose()
    {
        _slot?.Disable();
        _number?.Disable();
        _notice?.Disable();
        _apply?.Disable();
    }

    /// <summary>
    /// Each delegate's parameters must match its native function, or the hooked arguments are read
    /// wrongly.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void ApplyDelegate(nint status, nint effect, byte commit);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void NoticeDelegate(nint unit, int kind);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void NumberDelegate(nint unit, nint descriptor);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void SlotDelegate(nint slot);
}
