/*
 * Speaks the game's main menu wheel, its submenus and the party picker. Two hooks on the game's
 * row-count and label setters record submenu item text. SetCount creates a fresh array for a parts
 * object that OnInitialize registered, and SetLabel fills it after the game's own call has run.
 * Capture chooses by screen state: the wheel entry itself, the party picker through Party, or an
 * open submenu. For a submenu, the cursor, the built count and the recorded labels must all agree
 * before anything is spoken. OnDestroy drops a menu's parts and labels so their text cannot
 * outlive the menu.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Core
{
    // One object binds the populated item list to the list the cursor points at,
    // so the spoken item can never come from another menu.
    internal sealed class DigiviceHub : NativeMenuHandler
    {
        /// <summary>
        /// SetCount ignores counts above this or below zero. An earlier array for the same parts
        /// object then stays in place, or none exists if OnInitialize has just cleared it.
        /// </summary>
        private const int MaxRows = 8;
        /// <summary>
        /// Upper bound on the bytes read for each label string.
        /// </summary>
        private const int TextCapacity = 2048;
        /// <summary>
        /// The offsets below are bytes from whichever object each read names: the menu, its submenu
        /// parts, the party parts or the cursor's data.
        /// </summary>
        private const int ScreenState = 392;
        private const int Flags = 976;
        /// <summary>
        /// A bit tested against the Flags word. While it is set, Capture returns nothing.
        /// </summary>
        private const int DigistoneSoundStop = 16;
        private const int WheelSlot = 872;
        private const int UIMainMenuParts = 496;
        private const int UIMainMenuSubmenu = 96;
        private const int SubmenuHelp = 156;
        private const int SubmenuCount = 192;
        private const int Parts = 504;
        private const int PartyComponent = 256;
        private const int PartyModel = 280;
        private const int PartyCategory = 8;
        private const int PartySlot = 12;
        /// <summary>
        /// Category is compared against PartyAgents, and slot against PartyDigiclone; together they
        /// choose the remove text in Party.
        /// </summary>
        private const int PartyAgents = 5;
        private const int PartyDigiclone = 3;

        /// <summary>
        /// Indexed by wheel slot 0 to 5 and passed to MenuText.Help.
        /// </summary>
        private static readonly int[] WheelHelp = { 1050, 1005, 1004, 1006, 90011, 1008 };

        /// <summary>
        /// Keyed by the submenu parts pointer. _parts maps each live menu to its parts pointer, and
        /// SetCount only accepts parts found among its values.
        /// </summary>
        private readonly Dictionary<nint, string[]> _labels = new();
        private readonly Dictionary<nint, nint> _parts = new();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void LabelDelegate(nint parts, int index, nint text, byte disabled);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CountDelegate(nint parts, int count);

        private IHook<LabelDelegate> _label;
        private IHook<CountDelegate> _count;

        protected override string ClassName => "UIMainMenuTop";

        /// <summary>
        /// Any slot outside 0 to 5 gives an empty string, which Capture treats as a failed read.
        /// </summary>
        private static string WheelName(int slot) => slot switch
        {
            0 => MenuText.Common(10201),
            1 => ModText.Get("DigiviceAgent"),
            2 => ModText.Get("DigiviceItem"),
            3 => MenuText.Common(120503),
            4 => MenuText.Common(180001),
            5 => MenuText.Common(10045),
            _ => "",
        };

        protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
        {
            // The count hook is load-bearing: the label buffer must always match
            // the row count the game populated.
            nuint label = DigimonMenuAnchors.WheelLabelSetter();
            nuint count = DigimonMenuAnchors.WheelCountSetter();

            // Both addresses are required before either hook is created, so no lone label hook can
            // fill arrays that were never sized.
            if (label == 0 || count == 0)
            {
                return false;
            }

            _label = hooks.CreateHook<LabelDelegate>(SetLabel, (long)label);
            _count = hooks.CreateHook<CountDelegate>(SetCount, (long)count);
            _label.Activate();
            _label.Enable();
            _count.Activate();
            _count.Enable();
            return true;
        }

        protected override void OnInitialize(nint menu)
        {
            if (Memory.Pointer(menu, UIMainMenuParts, out nint parts, "submenu.parts"))
            {
                _parts[menu] = parts;
                // Clearing here means labels left from an earlier menu at the same address are not
                // reused; the game's next count call creates a new array.
                _labels.Remove(parts);
            }
        }

        protected override void OnDestroy(nint menu)
        {
            if (_parts.Remove(menu, out nint parts))
            {
                _labels.Remove(parts);
            }
        }

        private void SetCount(nint parts, int count)
        {
            // The game's setter runs first and unconditionally, and our bookkeeping's exceptions
            // are caught so they never reach the game's caller.
            _count.OriginalFunction(parts, count);

            try
            {
                if (_parts.ContainsValue(parts) && count >= 0 && count <= MaxRows)
                {
                    // For example, a count of 3 gives three null slots that SetLabel fills at
                    // indices 0 to 2. A count of 0 gives an empty array, so Capture later rejects
                    // any cursor position.
                    _labels[parts] = new string[count];
                }
            }
            catch (Exception exception)
            {
                Memory.Fail("submenu.count: " + exception.Message);
            }
        }

        private void SetLabel(nint parts, int index, nint text, byte disabled)
        {
            _label.OriginalFunction(parts, index, text, disabled);

            try
            {
                // Labels for unregistered parts, or indexes beyond the sized array, are dropped.
                if (!_labels.TryGetValue(parts, out string[] labels) || index < 0 || index >= labels.Length)
                {
                    return;
                }

                // A null read is stored as is; Capture then reports that label as missing instead
                // of speaking it.
                labels[index] = SafeMemory.ReadCString(text, TextCapacity);
                if (labels[index] == null)
                {
                    Memory.Fail("submenu.label");
                }
            }
            catch (Exception exception)
            {
                Memory.Fail("submenu.label: " + exception.Message);
            }
        }

        protected override void ObserveScreens(nint menu)
        {
            if (!Memory.Read(menu, ScreenState, out int state, "wheel.screenState"))
            {
                return;
            }

            // 46: the wheel fully leaves the screen. 0: anything still open is
            // stale. At 6 no submenu is open any more, so their screens close.
            if (state is 0 or 46)
            {
                CloseScreens(menu);
            }

            if (state == 6)
            {
                // Closes "submenu:0" to "submenu:5", the Screen ids that Capture assigns to
                // submenu readings.
                for (int slot = 0; slot < 6; slot++)
                {
                    CloseScreen(menu, "submenu:" + slot);
                }
            }
        }

        protected override Reading Capture(nint menu)
        {
            // Any failed read, a set DigistoneSoundStop bit or a slot outside 0 to 5 yields no
            // reading.
            if (!Memory.State(menu, ScreenState, out int state) ||
                !Memory.Read(menu, Flags, out int flags, "wheel.flags") ||
                (flags & DigistoneSoundStop) != 0 ||
                !Memory.Read(menu, WheelSlot, out int slot, "wheel.slot") ||
                slot is < 0 or >= 6)
            {
                return null;
            }

            // At 6 no submenu is open, so the wheel entry is spoken.
            // States 7 and 9 are the party picker, 11 an open submenu.
            if (state == 6)
            {
                string name = WheelName(slot);
                if (name.Length == 0)
                {
                    Memory.Fail("wheel.nameText");
                    return null;
                }

                string wheelHelp = MenuText.Help(WheelHelp[slot]);
                if (wheelHelp.Length == 0)
                {
                    // Missing help is reported but not fatal; the name and position are still
                    // spoken.
                    Memory.Fail("wheel.helpText");
                }

                // For slot 2, the key is "2" and the text joins that slot's name, its help and its
                // position among six entries.
                return new("wheel", slot.ToString(), "",
                           Join(name, wheelHelp, MenuText.Position(slot, 6)));
            }

            if (state is 7 or 9)
            {
                return Party(menu, state);
            }

            if (state != 11)
            {
                return null;
            }

            // Reads the submenu's own cursor, count and prepared items.
            if (!Memory.Pointer(menu, UIMainMenuParts, out nint submenu, "submenu.parts") ||
                !Memory.Pointer(submenu, UIMainMenuSubmenu, out nint component, "submenu.component") ||
                !Memory.Cursor(component, out int selected, out int count, out nint items, "submenu.cursor") ||
                !Memory.Read(submenu, SubmenuCount, out int builtCount, "submenu.count"))
            {
                return null;
            }

            // The cursor's count must match the count the submenu built before the recorded labels
            // are trusted.
            if (count != builtCount)
            {
                Memory.Fail("submenu.countMismatch");
                return null;
            }

            if (!_labels.TryGetValue(submenu, out string[] labels))
            {
                Memory.Fail("submenu.labelsMissing");
                return null;
            }

            // For example, if SetCount recorded 4 rows but the cursor now reports 5, nothing is
            // spoken until the game populates the list again.
            if (labels.Length != count)
            {
                Memory.Fail("submenu.labelsCountMismatch");
                return null;
            }

            if (selected < 0 || selected >= labels.Length)
            {
                Memory.Fail("submenu.selectedIndex");
                return null;
            }

            if (string.IsNullOrWhiteSpace(labels[selected]))
            {
                Memory.Fail("submenu.selectedLabelMissing");
                return null;
            }

            // Help ids are 4-byte ints stored in a row starting at SubmenuHelp. For selected 2,
            // the read is at 156 + 8 = 164.
            if (!Memory.Read(submenu, SubmenuHelp + selected * 4, out int help, "submenu.help"))
            {
                return null;
            }

            // Setting Screen ties this reading to the id that ObserveScreens closes once the wheel
            // returns to state 6.
            return new("submenu:" + slot, selected.ToString(),
                       WheelName(slot),
                       Join(labels[selected], MenuText.Help(help), MenuText.Position(selected, count)))
            { Screen = "submenu:" + slot };
        }

        private Reading Party(nint menu, int state)
        {
            // Any broken link in the chain, or a failed NativeDigimon.Party lookup, yields no
            // reading.
            if (!Memory.Pointer(menu, Parts, out nint parts, "party.parts") ||
                !Memory.Pointer(parts, PartyComponent, out nint component, "party.component") ||
                !Memory.Cursor(component, out int selected, out int count, out nint data, "party.cursor") ||
                !Memory.Read(data, PartyCategory, out int category, "party.category") ||
                !Memory.Read(data, PartySlot, out int slot, "party.slot") ||
                !Memory.Pointer(parts, PartyModel, out nint model, "party.model") ||
                !NativeDigimon.Party(Memory, model, slot, category == PartyAgents, out nint definition))
            {
                return null;
            }

            // Category 5 with any slot, or any category with slot 0 to 2, picks text 153. For
            // example, category 1 with slot 4 picks 154.
            string remove = MenuText.Common(category == PartyAgents || slot < PartyDigiclone ? 153 : 154);
            // The key joins category and slot, such as "5:1", so moving to another party member
            // changes it even at the same cursor index.
            return new("party:" + state, category + ":" + slot, "",
                       Join(NativeDigimon.Character(Memory, definition),
                            MenuText.Position(selected, count)), remove, remove, "");
        }

        public override void Dispose()
        {
            // The base is disposed before the two hooks are disabled.
            base.Dispose();
            _label?.Disable();
            _count?.Disable();
        }
    }
}
