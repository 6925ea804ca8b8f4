/*
 * Reads the music settings menu: state 4 speaks the highlighted category and state 5 speaks the
 * highlighted song. States 10 and 11 close the screen. An optional NativeMusicExtension is created
 * in ResolveContent and then forwarded initialize, destroy, tick and disable calls. While its
 * dialog is open, Capture yields nothing. CanUnload defers to the extension and is true when there
 * is none.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using System;

namespace EVROTEC.Accessibility.Handlers
{
    internal sealed class BgmHandler : NativeMenuHandler
    {
        private NativeMusicExtension? _extension;
        protected override string ClassName => "UIBGMSettingMenu";
        internal bool CanUnload => _extension?.CanUnload ?? true;

        protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
        {
            _extension = NativeMusicExtension.Create(hooks);
            if (_extension == null)
                Logger.Log(ClassName, "Digivolution extension unavailable; native Music Settings reader remains enabled");
            // Returning true keeps the native reader enabled even when the extension could not be
            // created.
            return true;
        }

        protected override void OnInitialize(nint menu) => _extension?.Initialize(menu);
        protected override void OnDestroy(nint menu) => _extension?.Destroy(menu);

        public override void Dispose()
        {
            _extension?.Disable();
            base.Dispose();
        }

        protected override void ObserveScreens(nint menu)
        {
            _extension?.Tick(menu);
            if (Memory.Read(menu, 112, out int state, "music.state") &&
                state is 10 or 11)
                CloseScreen(menu, "");
        }

        protected override Reading? Capture(nint menu)
        {
            // State 4 lists the categories, state 5 the songs of one category.
            if ((_extension?.DialogOpen(menu) ?? false) || !Memory.State(menu, 112, out int state) ||
                state is not (4 or 5))
                return null;

            // Accepts a visible cursor index of 0 to 6 and a category of 0 to 5 or 7; category 6
            // is rejected.
            if (!Memory.Pointer(menu, 152, out nint categories,
                    "music.categories") ||
                !Memory.Pointer(categories, 80, out nint categoryComponent,
                    "music.categoryComponent") ||
                !Memory.Cursor(categoryComponent, out int localIndex, out int count, out nint categoryCursor,
                    "music.categoryCursor") ||
                localIndex is < 0 or >= 7 ||
                !Memory.Read(categoryCursor, 12, out int categoryIndex, "music.category") ||
                categoryIndex is (< 0 or >= 6) and not 7)
                return null;

            int cellSlot = localIndex;
            // With seven entries the category list scrolls over six cells, so the cell slot is
            // offset by the first visible entry, which must be 0 or 1. With firstVisible 1 and
            // localIndex 6, cellSlot is 5. Shorter lists use localIndex directly.
            if (count == 7)
            {
                if (!Memory.Pointer(categoryComponent, 24, out nint scroll, "music.categoryWindow") ||
                    !Memory.Read(scroll, 40, out int firstVisible, "music.firstCategory") ||
                    firstVisible is < 0 or > 1 || localIndex < firstVisible || localIndex >= firstVisible + 6)
                    return null;
                cellSlot = localIndex - firstVisible;
            }
            if (cellSlot is < 0 or >= 6 ||
                !Memory.Pointer(categories, 32 + cellSlot * 8, out nint categoryCell,
                    "music.categoryCell"))
                return null;

            string name = NativeMenuText.Part(Memory, categoryCell, "textName", 24);
            if (name.Length == 0)
            {
                Memory.Fail("music.categoryCaption");
                return null;
            }

            string pageTitle = MenuText.Common("ui_title_0133");
            // Category 7 takes its help from the mod text; the others use the help ID indexed by
            // the visible position.
            if (state == 4)
                return new Reading("musicCategories", categoryIndex.ToString(), pageTitle,
                    Join(name,
                        categoryIndex == 7
                            ? ModText.Get("MusicHelp")
                            : MenuText.Help(NativeMusicExtension.HelpIds[localIndex]),
                        MenuText.Position(localIndex, count)));

            // The song list must belong to the highlighted category. Song records are 280 bytes
            // apart with musicId at +0 and soundId at +4, so songIndex 2 reads offsets 560 and
            // 564. The text cell is found through the pool by cellId.
            if (!Memory.Pointer(menu, 160, out nint songs, "music.songs") ||
                !Memory.Read(songs, 296, out int songCategory, "music.songCategory") ||
                songCategory != categoryIndex ||
                !Memory.Pointer(songs, 216, out nint songComponent,
                    "music.songComponent") ||
                !Memory.Cursor(songComponent, out localIndex, out count, out nint songCursor,
                    "music.songCursor") ||
                !Memory.Read(songCursor, 12, out int songIndex, "music.songIndex") ||
                !Memory.Read(songCursor, 8, out int cellId, "music.cellId") ||
                !Memory.Vector(songs, 272, 280, 4096, out nint songData, out int songCount,
                    "music.songData") ||
                songIndex < 0 || songIndex >= songCount ||
                !Memory.Read(songData, songIndex * 280, out int musicId, "music.songId") ||
                !Memory.Read(songData, songIndex * 280 + 4, out int soundId, "music.soundId") ||
                !Memory.Read(songs, 300, out int applied, "music.applied") ||
                !Memory.Pointer(songs, 224, out nint songPool, "music.pool") ||
                !Memory.PooledCell(songPool, cellId, 14, out nint songCell, "music.cell"))
                return null;

            string title = NativeMenuText.Part(Memory, songCell, "textName", 24);
            if (title.Length == 0)
            {
                Memory.Fail("music.songName");
                return null;
            }
            // When applied is -1 the song counts as current only if its musicId is 999999;
            // otherwise it must match applied by soundId.
            bool current = applied == -1 ? musicId == 999999 : applied == soundId;
            // Including applied in the identity gives a new identity once a different song is
            // applied.
            return new Reading("musicSongs", $"{categoryIndex}:{musicId}:{applied}", pageTitle,
                Join(title, current ? ModText.Get("MenuSelected") : "",
                    MenuText.Position(localIndex, count)),
                categoryIndex.ToString(), name, "");
        }
    }
}
