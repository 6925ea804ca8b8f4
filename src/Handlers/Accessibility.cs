/*
 * Turns the farm menus of a running game into spoken Readings by reading its native memory.
 * DigifarmData must be initialized once, which finds the game-data global slot and its vftable.
 * Each later call through Manager checks that vftable again before it follows pointers to the farm
 * manager. Character and PlacedCharacter resolve character objects from the manager's pools, and
 * Goods searches a keyed tree held by the goods menu. DigifarmHandler picks a native class name
 * and a state offset for each Page, and Capture speaks only once the menu is ready. The Status
 * page only fills the contact summary in DigifarmScene, which the Contact page later uses as its
 * introduction.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EVROTEC.Accessibility.Handlers
{
    internal static class DigifarmData
    {
        /// <summary>
        /// Address of the global slot that holds the game-data pointer; 0 until Initialize
        /// succeeds, and while it is 0 Manager and every lookup built on it return nothing.
        /// </summary>
        private static nuint _gameSlot;
        /// <summary>
        /// Expected vftable of the game-data object, compared against the live object on every
        /// Manager call.
        /// </summary>
        private static nuint _gameType;

        /// <summary>
        /// Needs to succeed before any lookup. If the class cannot be resolved, both the vftable
        /// and the constructor passed to GlobalLoadedBy become 0, so the method returns false.
        /// </summary>
        internal static bool Initialize()
        {
            EVROTEC.Accessibility.Core.GameClass type = EVROTEC.Accessibility.Core.Resolver.Class(EVROTEC.Accessibility.Core.Resolver.Global("CGameData"));
            _gameType = type == null ? 0 : type.Vftable;
            _gameSlot = EVROTEC.Accessibility.Core.Resolver.GlobalLoadedBy("farm game data", type == null ? (nuint)0 : type.Ctor);
            return _gameSlot != 0 && _gameType > 0;
        }

        /// <summary>
        /// Follows the slot to the game object and confirms that its first word equals _gameType. A
        /// mismatch is reported through Fail, and the chain goes on only if Fail returns true. The
        /// manager pointer is read from game+16.
        /// </summary>
        private static bool Manager(EVROTEC.Accessibility.Core.NativeMenuMemory memory, out nint manager)
        {
            manager = IntPtr.Zero; nint game; nuint outerVftable;
            return _gameSlot != 0 && memory.Pointer((nint)_gameSlot, 0, out game, "farm.game") &&
                memory.Read(game, 0, out outerVftable, "farm.gameType") &&
                (outerVftable == _gameType || memory.Fail("farm.gameTypeMismatch")) &&
                memory.Pointer(game, 16, out manager, "farm.ownedManager");
        }

        /// <summary>
        /// Reads a three-int descriptor (source at 0, box at 4, index at 8) and returns the
        /// matching character pointer, or zero on any failed read or out-of-range value.
        /// </summary>
        internal static nint Character(EVROTEC.Accessibility.Core.NativeMenuMemory memory, nint descriptor)
        {
            nint manager; int source, box, index;
            if (!Manager(memory, out manager) || !memory.Read(descriptor, 0, out source, "farm.characterSource") ||
                !memory.Read(descriptor, 4, out box, "farm.characterBox") ||
                !memory.Read(descriptor, 8, out index, "farm.characterIndex")) return IntPtr.Zero;
            // Source 5 is the single guest slot: the guest object is at manager+104, and its
            // character is read directly at guest+56 rather than taken from a pool.
            if (source == 5)
            {
                nint guest;
                if (!memory.Pointer(manager, 104, out guest, "farm.guest") ||
                    !memory.Read(guest, 56, out nint visitorGuest, "farm.guestCharacter")) return IntPtr.Zero;
                return visitorGuest;
            }
            // The pools differ by source: 1 is offset 32 with capacity 999, 2 is offset 56 with
            // capacity 100, and 3 is offset 8 with capacity 6. Any other source gets offset -1 and
            // is rejected below.
            int offset = source == 1 ? 32 : source == 2 ? 56 : source == 3 ? 8 : -1;
            int capacity = source == 1 ? 999 : source == 2 ? 100 : source == 3 ? 6 : 0;
            // Source 2 is only accepted when box is 0. The index must fall inside the pool's fixed
            // capacity before the live count is even read.
            if (offset < 0 || (source == 2 && box != 0) || index < 0 || index >= capacity) return IntPtr.Zero;
            int count;
            // For example, source 2 with index 3 reads the vector at manager+56, takes the entry
            // pointer at entries+24, and then requires a nonzero used byte at entry+0.
            if (!memory.Vector(manager, offset, 8, capacity, out nint entries, out count, "farm.characterPool") ||
                index >= count || !memory.Pointer(entries, index * 8, out nint entry, "farm.characterEntry") ||
                !memory.Read(entry, 0, out byte used, "farm.characterUsed") || used == 0) return IntPtr.Zero;
            // Entries in the source-2 pool keep their character at +16, and the other pools keep
            // it at +8, which matches the character field used by PlacedCharacter.
            int characterOffset = source == 2 ? 16 : 8;
            return memory.Read(entry, characterOffset, out nint character, "farm.character") ? character : IntPtr.Zero;
        }

        /// <summary>
        /// Returns an empty string when no single character matches the placed object.
        /// </summary>
        internal static string PlacedDigimon(EVROTEC.Accessibility.Core.NativeMenuMemory memory, nint placed)
        {
            nint character = PlacedCharacter(memory, placed);
            return character == IntPtr.Zero ? "" :
                EVROTEC.Accessibility.Core.NativeDigimon.Character(memory, character);
        }

        // One identity per distinct character object.
        internal static nint PlacedCharacter(EVROTEC.Accessibility.Core.NativeMenuMemory memory, nint placed)
        {
            // The identity int is read at placed+16, and 0 counts as no identity.
            int identity;
            if (!memory.Read(placed, 16, out identity, "farm.placedIdentity") || identity == 0 ||
                !Manager(memory, out nint manager)) return IntPtr.Zero;
            nint selected = IntPtr.Zero;
            // The pools are searched in the order 56, 8, 32, using the same character offsets as
            // Character. Every pool is scanned in full rather than stopping at the first match.
            foreach (var pool in new[] { (offset: 56, capacity: 100, character: 16),
                                         (offset: 8, capacity: 6, character: 8),
                                         (offset: 32, capacity: 999, character: 8) })
            {
                // Any failed read inside the pools aborts the whole lookup with zero instead of
                // skipping the entry.
                if (!memory.Vector(manager, pool.offset, 8, pool.capacity,
                        out nint entries, out int count, "farm.ownedPool")) return IntPtr.Zero;
                for (int index = 0; index < count; index++)
                {
                    if (!memory.Pointer(entries, index * 8, out nint entry, "farm.ownedEntry") ||
                        !memory.Read(entry, 0, out byte used, "farm.ownedUsed")) return IntPtr.Zero;
                    if (used != 0)
                    {
                        if (!memory.Pointer(entry, pool.character, out nint owned, "farm.ownedCharacter") ||
                            !memory.Read(owned, 0, out int candidate, "farm.ownedIdentity"))
                            return IntPtr.Zero;
                        if (candidate == identity)
                        {
                            // The same object found twice is fine, but two different objects
                            // sharing the identity are reported and give zero.
                            if (selected != IntPtr.Zero && selected != owned)
                            {
                                memory.Fail("farm.ambiguousIdentity");
                                return IntPtr.Zero;
                            }
                            selected = owned;
                        }
                    }
                }
            }
            // Guest read failures here do not abort: the guest is simply not considered. Unlike
            // Character, the guest's character is taken with Pointer and must have a nonzero used
            // byte at guest+0.
            if (memory.Pointer(manager, 104, out nint guest, "farm.ownedGuest") &&
                memory.Read(guest, 0, out byte guestUsed, "farm.ownedGuestUsed") && guestUsed != 0 &&
                memory.Pointer(guest, 56, out nint guestCharacter, "farm.ownedGuestCharacter") &&
                memory.Read(guestCharacter, 0, out int guestIdentity,
                    "farm.ownedGuestIdentity") && guestIdentity == identity)
            {
                if (selected != IntPtr.Zero && selected != guestCharacter)
                {
                    memory.Fail("farm.ambiguousGuest");
                    return IntPtr.Zero;
                }
                selected = guestCharacter;
            }
            return selected;
        }

        /// <summary>
        /// Finds the row vector for one goods category. The tree head is at menu+288, its size at
        /// menu+296, and the root at head+8. Node fields used are the left child at 0, the right
        /// child at 16, a nil flag byte at 25, the key at 32, and the row vector at 40.
        /// </summary>
        internal static bool Goods(EVROTEC.Accessibility.Core.NativeMenuMemory memory, nint menu, nint category,
            out nint rows, out int count)
        {
            rows = IntPtr.Zero; count = 0;
            // The size has to be at most 32. It also caps how many nodes the walk may visit, so a
            // size of 0 makes the first step report a cycle.
            if (!memory.Pointer(menu, 288, out nint map, "farm.goodsTree") ||
                !memory.Read(menu, 296, out ulong mapSize, "farm.goodsTreeSize") ||
                mapSize > 32 || !memory.Pointer(map, 8, out nint node, "farm.goodsRoot")) return false;
            var seen = new HashSet<nint>();
            // Reaching the head node again means the search fell off the tree without a match.
            while (node != map)
            {
                // The seen set stops both loops and walks longer than the declared size, so a
                // corrupt tree cannot spin forever.
                if (seen.Count >= (int)mapSize || !seen.Add(node)) return memory.Fail("farm.goodsTreeCycle");
                if (!memory.Read(node, 25, out byte nil, "farm.goodsNil") || nil != 0 ||
                    !memory.Read(node, 32, out nuint key, "farm.goodsKey")) return false;
                if (key == (nuint)category)
                    return memory.Vector(node, 40, 16, 4096, out rows, out count, "farm.goodsRows");
                // This is a binary search on the category pointer's value. For example, category
                // 0x2000 against key 0x3000 goes to the left child at +0, while a larger category
                // goes to the right child at +16.
                if (!memory.Pointer(node, (nuint)category < key ? 0 : 16, out node, "farm.goodsBranch")) return false;
            }
            return memory.Fail("farm.goodsCategoryMissing");
        }
    }

    /// <summary>
    /// One handler instance serves one Page. The page decides which native class it attaches to and
    /// where that class keeps its screen-state int.
    /// </summary>
    internal sealed class DigifarmHandler : NativeMenuHandler
    {
        internal enum Page { Panel, Islands, Goods, Residents, Contact, Food, Training,
                             Description, Done, Status }
        private Page _page;
        private string _residentKey, _residentText;
        /// <summary>
        /// Counter bumped on focus loss and mixed into the residents cache key, so returning to the
        /// menu rebuilds the resident text.
        /// </summary>
        private int _returnStamp;
        public DigifarmHandler(Page page) { _page = page; _residentKey = ""; _residentText = ""; }
        /// <summary>
        /// The final fallback name belongs to Page.Status.
        /// </summary>
        protected override string ClassName =>
            _page == Page.Panel ? "UIHexDigistarPanelMenu" :
            _page == Page.Islands ? "UIHexDigistarListOfPanels" :
            _page == Page.Goods ? "UIHexDigistarListOfGoods" :
            _page == Page.Residents ? "UIHexDigistarListOFResidentsActivities" :
            _page == Page.Contact ? "UIHexDigistarDigimonContactMenu" :
            _page == Page.Food ? "UIHexDigistarListOfFood" :
            _page == Page.Training ? "UIHexDigistarListOfTraining" :
            _page == Page.Description ? "UIHexDigistarDescription" :
            _page == Page.Done ? "UIHexDigistarDone" : "UIHexDigistarDigiState";

        /// <summary>
        /// Offset of the screen-state int inside each page's native object; Page.Status falls
        /// through to 224.
        /// </summary>
        private int StateOffset =>
            _page == Page.Panel ? 728 : _page == Page.Islands ? 168 : _page == Page.Goods ? 256 :
            _page == Page.Residents ? 0x668 : _page == Page.Contact ? 464 : _page == Page.Food ? 232 :
            _page == Page.Training ? 248 : _page == Page.Description ? 88 : _page == Page.Done ? 56 : 224;
        protected override void OnFocusLost()
        {
            Interlocked.Increment(ref _returnStamp);
        }

        protected override void OnInitialize(nint menu)
        {
            // Clears the resident cache so a new menu instance never reuses text from an earlier
            // one.
            _residentKey = _residentText = "";
            if (_page == Page.Status) DigifarmScene.ClearContactSummary();
        }

        protected override void OnDestroy(nint menu)
        {
            if (_page == Page.Status) DigifarmScene.ClearContactSummary();
        }

        protected override void ObserveScreens(nint menu)
        {
            // A state of 0 means the page is closed, so its screens are closed. For Training, a
            // personality focus byte of 0 also closes the personality screen that Items opens.
            if (Memory.Read<int>(menu, StateOffset, out int screen, "farm.screenState") && screen == 0) CloseScreens(menu);
            if (_page == Page.Training && Memory.Read<byte>(menu, 300, out byte focus, "farm.personalityFocus") && focus == 0)
                CloseScreen(menu, "personality");
        }
        protected override Reading Capture(nint menu)
        {
            // The int at menu+16 must be exactly 2 before any other field is trusted.
            if (!Memory.Read<int>(menu, 16, out int ready, "farm.ready") || ready != 2 ||
                !Memory.Read<int>(menu, StateOffset, out int state, "farm.state")) return null;
            if (_page == Page.Status)
            {
                // Status never produces a Reading of its own; it only refreshes the shared contact
                // summary.
                CaptureStatus(menu, state);
                return null;
            }
            // The Done page is live at state 1, and every other page at state 2. DigifarmScene
            // must also report this page as focused.
            if (state != (_page == Page.Done ? 1 : 2) || !DigifarmScene.Focused(_page)) return null;
            // The Options arguments give the option vector, cursor, first text cell, cell stride
            // and maximum count for each page; Panel uses 736, 772, 288, 64, 6.
            return _page == Page.Panel ? Options(menu, 736, 772, 288, 64, 6) :
                   _page == Page.Contact ? Options(menu, 496, 524, 208, 48, 5) :
                   _page == Page.Islands ? Islands(menu) : _page == Page.Goods ? Goods(menu) :
                   _page == Page.Residents ? Residents(menu) : _page == Page.Food ? Items(menu, false) :
                   _page == Page.Training ? Items(menu, true) : _page == Page.Description ? TextReading(Text(menu, "textLine")) :
                   _page == Page.Done ? TextReading(Text(menu, "text_title")) : null;
        }

        /// <summary>
        /// By default the text part is looked up at offset 24 of the given node.
        /// </summary>
        private string Text(nint menu, string node, int offset = 24)
        {
            return EVROTEC.Accessibility.Core.NativeMenuText.Part(Memory, menu, node, offset, true);
        }

        /// <summary>
        /// Blank text gives no reading; otherwise the same text is also sent as the automatic
        /// message.
        /// </summary>
        private Reading TextReading(string text) => string.IsNullOrWhiteSpace(text) ? null :
            new Reading(_page.ToString(), text, "", text, "", "", "") { AutomaticMessage = text };

        private Reading Options(nint menu, int vectorOffset, int cursorOffset, int cellsOffset,
            int stride, int maximum)
        {
            // Options are 4-byte ids, and the cursor must index an existing one. The id becomes
            // part of the reading key as cursor:option.
            if (!Memory.Vector(menu, vectorOffset, 4, maximum, out nint options, out int count, "farm.options") ||
                !Memory.Read(menu, cursorOffset, out int cursor, "farm.optionCursor") || cursor < 0 || cursor >= count ||
                !Memory.Read(options, cursor * 4, out int option, "farm.optionId")) return null;
            // For example, Panel with cursor 2 reads the text cell at 288 + 2 * 64 = 416.
            string text = Text(menu, "textMenu", cellsOffset + cursor * stride);
            return text.Length == 0 ? null : new Reading(
                _page.ToString(), $"{cursor}:{option}", "", Join(text,
                EVROTEC.Accessibility.Core.MenuText.Position(cursor, count)), "", "", "")
                { IntroductionKey = _page == Page.Contact ? DigifarmScene.ContactIdentity : "",
                  Introduction = _page == Page.Contact ? DigifarmScene.ContactSummary : "" };
        }

        private Reading Islands(nint menu)
        {
            // There are six islands, so the cursor must be 0 to 5 and the position is always given
            // out of 6.
            if (!Memory.Read<int>(menu, 172, out int cursor, "farm.islandCursor") || cursor < 0 || cursor > 5) return null;
            string text = Text(menu, "textLine");
            return text.Length == 0 ? null : new Reading("islands", cursor.ToString(), "",
                Join(text, EVROTEC.Accessibility.Core.MenuText.Position(cursor, 6)), "", "", "");
        }

        private Reading Goods(nint menu)
        {
            // Each check feeds the next one: the category index chooses the category row, whose
            // pointer is the key for DigifarmData.Goods. The row cursor must then lie inside that
            // category's rows, and exactly 11 cells of 24 bytes must be present.
            if (!Memory.Vector(menu, 264, 8, 32, out nint categories, out int categoryCount, "farm.goodsCategories") ||
                !Memory.Read(menu, 304, out int categoryIndex, "farm.goodsCategory") ||
                categoryIndex < 0 || categoryIndex >= categoryCount ||
                !Memory.Pointer(categories, categoryIndex * 8, out nint category, "farm.goodsCategoryRow") ||
                !Memory.Read(category, 8, out int categoryType, "farm.goodsCategoryId") ||
                !DigifarmData.Goods(Memory, menu, category, out nint rows, out int rowCount) ||
                !Memory.Read(menu, 308, out int row, "farm.goodsCursor") || row < 0 || row >= rowCount ||
                !Memory.Read(menu, 32, out int goods, "farm.goodsId") || goods < 0 ||
                !Memory.Vector(menu, 112, 24, 11, out nint cells, out int rowSize, "farm.goodsCells") ||
                rowSize != 11) return null;
            string spoken = Text(menu, "textLine");
            if (spoken.Length == 0) return null;
            // The count text is read from the cell at +120, which is the sixth cell with a 24-byte
            // stride.
            string count = Text(cells + 120, "textNumber", 0);
            // Only category types 0 to 5 have a localized name; others leave the category name
            // empty.
            string categoryName = categoryType >= 0 && categoryType < 6 ?
                EVROTEC.Accessibility.Core.ModText.Get($"FarmGoodsCategory{categoryType}") : "";
            return new Reading("goods", $"{categoryIndex}:{row}:{goods}", "",
                Join(EVROTEC.Accessibility.Core.MenuText.QuantityName(count, spoken),
                    EVROTEC.Accessibility.Core.MenuText.Position(row, rowCount)),
                categoryIndex.ToString(), categoryName, "");
        }

        private Reading Items(nint menu, bool training)
        {
            string title = Text(menu, "textTitle", training ? 48 : 40);
            // While personality focus is set on Training, the personality screen is spoken instead
            // of the list. Its Screen name matches the one ObserveScreens closes.
            if (training && Memory.Read<byte>(menu, 300, out byte focus, "farm.personalityFocus") && focus != 0)
            {
                if (!Memory.Pointer(menu, 192, out nint matrix, "farm.personalityMatrix") ||
                    !EVROTEC.Accessibility.Core.NativeDigimon.Personality(Memory, matrix,
                        out string personality, out string trait))
                    return null;
                return new Reading("farmPersonality", trait, "", personality, "", "", "") { Screen = "personality" };
            }
            // The training layout sits 16 bytes past the food layout: rows at 256 with 8-byte
            // entries instead of 240 with 16-byte entries, and the title, empty text and cells are
            // also shifted.
            int offset = training ? 16 : 0;
            if (!Memory.Vector(menu, 240 + offset, training ? 8 : 16, 4096, out nint rows, out int count, "farm.itemRows")) return null;
            // An empty list speaks the page's "none" text under the fixed key "empty".
            if (count == 0)
            {
                string empty = Text(menu, "textNone", training ? 144 : 136);
                return empty.Length == 0 ? null : new Reading(_page.ToString(), "empty", title, empty, "", "", "");
            }
            // The visible window starts at firstRow, and slot is the cursor within at most 10
            // cells. For example, firstRow 7 with slot 3 selects row 10 and the cell at cells+72.
            if (!Memory.Read<int>(menu, 264 + offset, out int firstRow, "farm.itemOffset") ||
                !Memory.Read<int>(menu, 268 + offset, out int slot, "farm.itemCursor") || firstRow < 0 ||
                slot < 0 || slot >= 10 || firstRow + slot >= count ||
                !Memory.Vector(menu, training ? 120 : 112, 24, 10, out nint cells, out int visible, "farm.itemCells") ||
                slot >= visible) return null;
            int row = firstRow + slot;
            string name = Text(cells + slot * 24, "textName", 0);
            if (name.Length == 0) return null;
            string quantity = Text(cells + slot * 24, "textNum", 0);
            string spoken;
            if (training)
            {
                // Each training row points to a descriptor whose int at +12 selects the
                // explanation text; the time text is appended after a common label.
                if (!Memory.Pointer(rows, row * 8, out nint descriptor, "farm.trainingRow") ||
                    !Memory.Read<int>(descriptor, 12, out int explanation, "farm.trainingExplanation")) return null;
                spoken = Join(
                    EVROTEC.Accessibility.Core.MenuText.Table("training_explanation", explanation),
                    Join(EVROTEC.Accessibility.Core.MenuText.Common("ui_digifarm_digimon_0070"),
                        Text(menu, "textTime", 48)));
            }
            else
                spoken = Text(menu, "textCellDetail");
            return new Reading(_page.ToString(), row.ToString(), title,
                Join(new string[] { EVROTEC.Accessibility.Core.MenuText.QuantityName(quantity, name), spoken,
                                    EVROTEC.Accessibility.Core.MenuText.Position(row, count) }),
                "", "", "");
        }

        private Reading Residents(nint menu)
        {
            // The resident list has 16-byte rows (at most 1024) and a window of up to 12 slots.
            // Each slot's cell is 120 bytes, starting at menu+96.
            if (!Memory.Vector(menu, 0x670, 16, 1024, out nint residents, out int count, "farm.residents") ||
                !Memory.Read(menu, 0x68C, out int offset, "farm.residentOffset") ||
                !Memory.Read(menu, 0x690, out int slot, "farm.residentCursor") || offset < 0 ||
                slot < 0 || slot >= 12 || offset + slot >= count) return null;
            int row = offset + slot;
            nint cell = menu + 96 + slot * 120;
            // The species shown in the cell (at cell+112) is later checked against the resolved
            // character, so a stale row is rejected.
            if (!Memory.Read<ulong>(residents, row * 16, out ulong ticket, "farm.residentId") ||
                !Memory.Read<int>(residents, row * 16 + 8, out int source, "farm.residentSource") ||
                !Memory.Read<int>(cell, 112, out int species, "farm.residentSpecies") || species < 0)
                return null;
            string state = Text(cell, "textState", 0);
            // Any change in the row, its data, the displayed state or the focus stamp gives a new
            // key, and the name and text are rebuilt only then.
            string key = $"{menu}:{row}:{count}:{ticket}:{source}:{species}:{state}:{Volatile.Read(ref _returnStamp)}";
            if (_residentKey != key)
            {
                // The 16-byte resident row itself is passed to Character as its descriptor.
                nint character = DigifarmData.Character(Memory, residents + row * 16);
                // If the character's species at +4 does not match the cell, nothing is spoken and
                // the cache keeps its old key, so the next capture retries.
                if (character == IntPtr.Zero ||
                    !Memory.Read<int>(character, 4, out int live, "farm.residentCharacterSpecies") ||
                    live != species) return null;
                string name = EVROTEC.Accessibility.Core.NativeDigimon.Character(Memory, character);
                if (name.Length == 0) return null;
                _residentKey = key;
                _residentText = Join(new[] { name, state, Text(cell, "textTime", 0),
                    EVROTEC.Accessibility.Core.MenuText.Position(row, count) });
            }
            return new Reading("residents", key, "", _residentText, "", "", "");
        }

        private void CaptureStatus(nint menu, int state)
        {
            // The summary is cleared first, so a summary from an earlier state never survives a
            // capture in which the status is not ready.
            DigifarmScene.ClearContactSummary();
            if (state != 2 || !Memory.Read<int>(menu, 192, out int species, "farm.statusSpecies") || species < 0) return;
            // The summary is keyed by species and joins the state and time texts; the Contact page
            // reads it back.
            DigifarmScene.SetContactSummary(species, Join(Text(menu, "textState"), Text(menu, "textTime")));
        }
    }
}
