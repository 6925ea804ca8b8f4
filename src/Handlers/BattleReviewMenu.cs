/*
 * Speaks a two-section review of the current battle, allies and then turn order, while an
 * interactive battle menu is open. Hooks on the native turn list's update and destroy virtuals
 * publish a Snapshot after each update whose reads succeed, and clear it on destroy. OnFrame runs
 * every frame and reads that snapshot. A fresh L3 press opens the review, which suppresses game
 * input and turns D-pad, B, L3 and R3 presses into navigation and speech. When the review closes,
 * the open interactive menus are asked to re-announce themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleReviewMenu : IFrameHandler, IDisposable {
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void Update(nint list, float dt);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint Destroy(nint list, uint flags);
    private IHook<Update>? _update;
    private IHook<Destroy>? _destroy;
    /// <summary>
    /// Latest reading published by the update hook and read by OnFrame and AnnounceItem through
    /// Volatile. It is null until a turn list updates successfully, and null again after one is
    /// destroyed.
    /// </summary>
    private Snapshot? _snapshot;
    private readonly NativeMenuHandler[] _interactive;
    /// <summary>
    /// _open and _closing hold the review's state. The _was fields keep each button's level from
    /// the previous frame, so only press edges trigger actions.
    /// </summary>
    private bool _open, _closing, _wasL3, _wasB, _wasUp, _wasDown, _wasLeft, _wasRight, _wasR3;
    /// <summary>
    /// _section is 0 for allies and 1 for turns. Each list keeps its own cursor, and all three
    /// reset to 0 when the review opens.
    /// </summary>
    private int _section, _allyIndex, _turnIndex;
    private readonly nuint _turnListType;
    private readonly NativeMenuMemory _memory = new("BattleReviewMenu", false);

    private BattleReviewMenu(nuint turnListType, NativeMenuHandler[] interactive) {
        _turnListType = turnListType;
        _interactive = interactive;
    }

    /// <summary>
    /// Returns null when the turn-list class or either hooked virtual (slots 17 and 0) cannot be
    /// resolved; otherwise both hooks are created and enabled. The class's vtable address is stored
    /// so the update hook can check an object's first pointer against it.
    /// </summary>
    internal static BattleReviewMenu? Initialize(IReloadedHooks hooks, NativeMenuHandler[] interactive) {
        var tableEntry = Resolver.Ui("UIBtl_ActorTurnList");
        var type = Resolver.Class(tableEntry);
        if (type == null) return null;
        var update = Resolver.HookTarget(type.Virtual(17));
        var destroy = Resolver.HookTarget(type.Virtual(0));
        if (update == 0 || destroy == 0) return null;
        var menu = new BattleReviewMenu(type.Vftable, interactive);
        menu._update = hooks.CreateHook<Update>(menu.UpdateTurnList, (long)update);
        menu._destroy = hooks.CreateHook<Destroy>(menu.DestroyTurnList, (long)destroy);
        menu._destroy.Activate(); menu._destroy.Enable(); menu._update.Activate(); menu._update.Enable();
        Logger.Log("BattleReview", "L3 battle review bound to native turn-list lifecycle");
        return menu;
    }

    private sealed record Snapshot(string[] Allies, string[] Turns, long Time);

    /// <summary>
    /// Runs the game's own update first, then rebuilds the snapshot. A failed read or out-of-range
    /// value returns without writing, which leaves the previous snapshot in place until OnFrame
    /// rejects it as stale after one second. Exceptions are reported through the memory tracker
    /// instead of propagating into the native caller.
    /// </summary>
    private void UpdateTurnList(nint list, float dt) {
        _update!.OriginalFunction(list, dt);
        try {
            using var session = _memory.BeginReadScope();
            // Proceeds only for objects whose first pointer matches the stored vtable and whose
            // state field at 296 is at least 2.
            if (!_memory.Read<nuint>(list, 0, out var type, "turn.type") || type != _turnListType ||
                !_memory.Read<int>(list, 296, out var state, "turn.state") || state < 2) return;
            if (!BattleRuntime.Context(_memory, out var context) ||
                !BattleReviewRoster.ActiveAllies(_memory, context, out var actors)) return;
            var allies = new List<string>(actors.Length);
            foreach (var actor in actors) {
                var name = BattleRuntime.Name(_memory, actor);
                // One ally with an empty name, a level outside 1..999 or unreadable vitals
                // abandons the whole update, so a partial ally list is not published.
                if (name.Length == 0 || !_memory.Read<int>(actor, 596, out var level, "ally.level") || level < 1 || level > 999 ||
                    !BattleRuntime.Vitals(_memory, actor, out var hp, out var maxHp, out var sp, out var maxSp))
                    return;
                // Each ally becomes one spoken line: the name, a labelled level, then hp/maxHp and
                // sp/maxSp, each formatted with its own label.
                allies.Add(string.Join(", ", name, MenuText.Common(128) + " " + level.ToString(),
                    ModText.Format("BattleVital", MenuText.Common(100), hp, maxHp),
                    ModText.Format("BattleVital", MenuText.Common(101), sp, maxSp)));
            }
            BattleTurnRecords.TryRead(_memory, list, context, unit => BattleRuntime.Name(_memory, unit), out var turns);
            // The timestamp lets OnFrame reject a snapshot that has not been refreshed within the
            // last second.
            Volatile.Write(ref _snapshot, new Snapshot(allies.ToArray(), turns, System.Diagnostics.Stopwatch.GetTimestamp()));
        } catch (Exception ex) { _memory.Fail("turn.update: " + ex.Message); }
    }

    /// <summary>
    /// Clears the snapshot before the native destroy runs, so OnFrame stops offering the review
    /// once the list goes away.
    /// </summary>
    private nint DestroyTurnList(nint list, uint flags) {
        Volatile.Write(ref _snapshot, null);
        return _destroy!.OriginalFunction(list, flags);
    }

    /// <summary>
    /// The review is available only while the snapshot is under one second old, some interactive
    /// menu is open, a controller is present and input suppression is ready. Losing any of these
    /// closes a review that is open or closing.
    /// </summary>
    public void OnFrame() {
        var snapshot = Volatile.Read(ref _snapshot);
        var controllerReady = snapshot != null &&
            System.Diagnostics.Stopwatch.GetElapsedTime(snapshot.Time).TotalSeconds < 1 &&
            _interactive.Any(static menu => menu.IsOpen) && SDLController.IsAvailable && InputSuppression.Ready;
        // L3 stays claimed for the review while it could open and throughout the open and closing
        // phases.
        InputInjection.ClaimL3(InputInjection.L3Owner.BattleReview, controllerReady || _open || _closing);
        var l3 = SDLController.IsAvailable && SDLController.IsButtonHeld(SDLController.BTN_LEFT_STICK);
        if (!controllerReady) {
            if (_open || _closing) Close();
            _wasL3 = l3; return;
        }
        // Closing waits until both L3 and B are released, keeping input suppressed in the
        // meantime, so the press that closed the review is fully let go before game input returns.
        if (_closing) {
            if (!l3 && !SDLController.IsButtonHeld(SDLController.BTN_EAST)) Close();
            _wasL3 = l3; return;
        }
        if (!_open) {
            if (l3 && !_wasL3) {
                _open = true; _section = _allyIndex = _turnIndex = 0;
                // Seeding the previous-frame flags with the current levels means a button already
                // held when L3 opens the review is not read as a new press.
                _wasB = SDLController.IsButtonHeld(SDLController.BTN_EAST); _wasUp = SDLController.IsButtonHeld(SDLController.BTN_DPAD_UP);
                _wasDown = SDLController.IsButtonHeld(SDLController.BTN_DPAD_DOWN); _wasLeft = SDLController.IsButtonHeld(SDLController.BTN_DPAD_LEFT);
                _wasRight = SDLController.IsButtonHeld(SDLController.BTN_DPAD_RIGHT); _wasR3 = SDLController.IsButtonHeld(SDLController.BTN_RIGHT_STICK);
                InputSuppression.Set(true); AnnounceSection(true);
            }
            _wasL3 = l3; return;
        }
        InputSuppression.Set(true);
        bool b = SDLController.IsButtonHeld(SDLController.BTN_EAST), up = SDLController.IsButtonHeld(SDLController.BTN_DPAD_UP);
        bool down = SDLController.IsButtonHeld(SDLController.BTN_DPAD_DOWN), left = SDLController.IsButtonHeld(SDLController.BTN_DPAD_LEFT);
        bool right = SDLController.IsButtonHeld(SDLController.BTN_DPAD_RIGHT), r3 = SDLController.IsButtonHeld(SDLController.BTN_RIGHT_STICK);
        // At most one action runs per frame, in this priority: close on an L3 or B press, switch
        // sections with right or left, move with up or down, then jump to the first turn with R3
        // in the turns section.
        if ((l3 && !_wasL3) || (b && !_wasB)) _closing = true;
        else if (right && !_wasRight && _section == 0) { _section = 1; AnnounceSection(); }
        else if (left && !_wasLeft && _section == 1) { _section = 0; AnnounceSection(); }
        else if ((up && !_wasUp) || (down && !_wasDown)) {
            var count = _section == 0 ? snapshot!.Allies.Length : snapshot!.Turns.Length;
            if (count > 0) {
                int delta = down ? 1 : -1;
                // Adding count before the modulo wraps in both directions. With 3 allies at index
                // 0, up gives (0 - 1 + 3) % 3 = 2; down from 2 gives (2 + 1 + 3) % 3 = 0. delta is
                // +1 whenever down is held, even if only up was newly pressed.
                if (_section == 0) _allyIndex = (_allyIndex + delta + count) % count; else _turnIndex = (_turnIndex + delta + count) % count;
                AnnounceItem();
            }
        } else if (_section == 1 && r3 && !_wasR3) { _turnIndex = 0; AnnounceItem(); }
        // The previous levels are stored on every open frame, whether or not a branch acted, so a
        // held button does not repeat.
        _wasL3 = l3; _wasB = b; _wasUp = up; _wasDown = down; _wasLeft = left; _wasRight = right; _wasR3 = r3;
    }

    /// <summary>
    /// The section header interrupts current speech and the selected item is queued after it. On
    /// opening, the hints follow.
    /// </summary>
    private void AnnounceSection(bool opening = false) {
        SpeechManager.Instance?.Speak(ModText.Get(_section == 0 ? "BattleReviewAllies" : "BattleReviewTurns"), interrupt: true);
        AnnounceItem(true);
        if (opening) SpeechManager.Instance?.Speak(ModText.Get("BattleReviewHints"), false);
    }
    /// <summary>
    /// A false queue value interrupts speech; true appends. The index is re-checked against the
    /// newest snapshot and falls back to 0 for this announcement when the list has shrunk below it.
    /// An empty list speaks the empty message instead.
    /// </summary>
    private void AnnounceItem(bool queue = false) {
        var snapshot = Volatile.Read(ref _snapshot);
        if (snapshot == null) return;
        var items = _section == 0 ? snapshot.Allies : snapshot.Turns;
        var index = _section == 0 ? _allyIndex : _turnIndex;
        if (index >= items.Length) index = 0;
        if (items.Length == 0) { SpeechManager.Instance?.Speak(ModText.Get("BattleReviewEmpty"), !queue); return; }
        SpeechManager.Instance?.Speak(items[index] + ", " + MenuText.Position(index, items.Length), !queue);
    }
    /// <summary>
    /// Menus are asked to re-announce only when the review had been open. Calling Close when it is
    /// already closed just releases input suppression again.
    /// </summary>
    private void Close() {
        var wasOpen = _open; _open = _closing = false; InputSuppression.Set(false);
        if (wasOpen) foreach (var menu in _interactive.Where(static menu => menu.IsOpen)) menu.RequestReannounce();
    }
    /// <summary>
    /// Closes first, so suppression is lifted and menus re-announce, then releases the L3 claim and
    /// disables both hooks.
    /// </summary>
    public void Dispose() { Close(); InputInjection.ClaimL3(InputInjection.L3Owner.BattleReview, false); _update?.Disable(); _destroy?.Disable(); }
}
