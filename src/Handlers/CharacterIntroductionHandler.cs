/*
 * Announces a character-introduction card by hooking the opening callback of the character-entry
 * UI. OpeningFunction finds a candidate by its strings and accepts it only if the class's second
 * virtual references it and it calls the hook target of the fifteenth virtual; otherwise it
 * returns 0. Install binds the detour and records the class vftable. Enter runs the game callback
 * first and then reads the card, posting its name and description only when the entry shows the
 * state 2 to 3 transition.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using System;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Handlers
{
    /// <summary>
    /// Announces the character-introduction card when its opening callback
    /// runs.
    /// </summary>
    internal sealed class CharacterIntroductionHandler : IDisposable
    {
        private readonly NativeMenuMemory _memory = new NativeMenuMemory("CharacterIntroduction");
        private IHook<EnterDelegate>? _enter;
        private nuint _vtable;

        internal static nuint OpeningFunction()
        {
            var menu = Resolver.Class(Resolver.Ui("UICharacterEntry"));
            nuint function = Resolver.ByStringsExcept("characterIntroduction.open", new[] { "groupEnterEntry" },
                new[] { "groupStayEntry", "groupCloseEntry" });
            // A missing class, candidate or RVA conversion returns 0 without logging.
            if (menu == null || function == 0 ||
                !GameImage.TryToRva(menu.Virtual(2), out uint preparing) ||
                !GameImage.TryToRva(function, out uint self)) return 0;
            nuint enterCallback = Resolver.HookTarget(menu.Virtual(15));
            // Both ownership checks must hold: the preparing virtual references the candidate, and
            // the candidate calls the enter callback.
            if (enterCallback == 0 || !GameImage.ReferencedFunctions(preparing).Contains(self) ||
                !Resolver.Calls(function, enterCallback))
            {
                Logger.Log("CharacterIntroduction", "opening callback ownership mismatch; disabled");
                return 0;
            }
            return function;
        }

        public bool Install(IReloadedHooks hooks)
        {
            nuint function = OpeningFunction();
            var menu = Resolver.Class(Resolver.Ui("UICharacterEntry"));
            if (function == 0 || menu == null) return false;
            // CaptureOpening compares each entry's first word against this value, so while it
            // stays 0 every capture fails.
            _vtable = menu.Vftable;
            try
            {
                _enter = hooks.CreateHook<EnterDelegate>(Enter, (long)function);
                _enter.Activate();
                _enter.Enable();
                Logger.Log("CharacterIntroduction", "Native character introduction opening bound");
                return true;
            }
            catch (Exception ex)
            {
                // Disables a hook that was created before the exception.
                _enter?.Disable();
                Logger.Log("CharacterIntroduction", "Opening hook unavailable: " + ex.Message);
                return false;
            }
        }

        private void Enter(nint entry)
        {
            // The card is read only after the game's own opening callback has run.
            _enter!.OriginalFunction(entry);
            CaptureOpening(entry);
        }

        internal void CaptureOpening(nint entry)
        {
            try
            {
                _memory.BeginCapture();
                using var request = _memory.BeginReadScope();
                // Verify the object's vtable before using offsets as object fields.
                if (!_memory.Read(entry, 0, out nuint concrete, "entry.type"))
                    return;
                if (_vtable == 0 || concrete != _vtable) { _memory.Fail("entry.typeMismatch"); return; }
                if (!_memory.Read(entry, 72, out int currentState, "entry.currentState") ||
                    !_memory.Read(entry, 76, out int nextState, "entry.nextState") ||
                    !_memory.Read(entry, 230, out byte shown, "entry.shown"))
                    return;
                // Only the transition from state 2 to state 3 with the card
                // shown is announced.
                if (currentState != 2 || nextState != 3 || shown == 0)
                    return;

                if (!_memory.Pointer(entry, 168, out nint name, "entry.nameLayout") ||
                    !_memory.Pointer(entry, 184, out nint description, "entry.descriptionLayout"))
                    return;

                // Exactly name00 and name01.
                string digimon = NativeMenuText.Read(_memory, name, "textName00");
                // A missing name aborts the announcement, while an empty description still lets
                // the name be posted.
                if (string.IsNullOrWhiteSpace(digimon))
                { _memory.Fail("entry.nameMissing"); return; }
                string ability = NativeMenuText.Read(_memory, description, "textName01");
                NativeAnnouncements.Post(MenuText.Join(digimon, ability));
            }
            catch (Exception ex)
            {
                // Exceptions are recorded through Fail and are not passed back into the game
                // callback.
                _memory.Fail("entry.capture: " + ex.Message);
            }
        }

        public void Dispose() => _enter?.Disable();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void EnterDelegate(nint entry);
    }
}
