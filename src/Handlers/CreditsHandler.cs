/*
 * Hooks the native end-credits screen's init, per-frame update and destroy virtual methods so that
 * credit rows, song lyrics and the skip prompt are spoken as they come into view. Each credits
 * object, keyed by its address, gets an Opening that records how far speech has progressed. After
 * the native update runs, the handler reads the object's memory inside a read scope. Init and
 * destroy both retire that record and stop its queued speech, so a new object at a reused address
 * starts from the first row.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class CreditsHandler : IDisposable
{
    private readonly NativeMenuMemory _memory = new("Credits", false);
    /// <summary>
    /// Per-object progress, keyed by the native credits address; an entry exists only between the
    /// first qualifying update and a retire.
    /// </summary>
    private readonly Dictionary<nint, Opening> _openings = [];
    /// <summary>
    /// Speech progress for one showing of the credits.
    /// </summary>
    private sealed class Opening
    {
        /// <summary>
        /// Index of the next row still to consider; every row below it has been spoken or skipped.
        /// </summary>
        internal int NextRow;
        /// <summary>
        /// Set once the skip prompt has been posted, so it is spoken at most once per showing.
        /// </summary>
        internal bool SkipSpoken;
        /// <summary>
        /// Identity token passed with every post, so StopMenu can drop only this showing's queued
        /// speech.
        /// </summary>
        internal readonly object SpeechOwner = new();
        /// <summary>
        /// Index of the last lyric spoken; -1 until the first lyric is posted.
        /// </summary>
        internal int Lyric = -1;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void InitDelegate(nint credits);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UpdateDelegate(nint credits, float seconds);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint DestroyDelegate(nint credits, uint flags);

    private IHook<InitDelegate>? _init; private IHook<UpdateDelegate>? _update; private IHook<DestroyDelegate>? _destroy;
    private nuint _vtable;
    private nuint _lyricsVtable;

    public bool Install(IReloadedHooks hooks)
    {
        try
        {
            var credits = Resolver.Class(Resolver.Ui("UIEndCredits"));
            var lyrics = Resolver.Class(Resolver.Ui("UIEndCreditsLyricsParts"));
            if (credits == null || lyrics == null) return false;
            // Virtual slots 2, 17 and 0 are the ones bound to init, update and destroy; a zero
            // from HookTarget for any of them aborts before any hook is created.
            var initTarget = Resolver.HookTarget(credits.Virtual(2));
            var updateTarget = Resolver.HookTarget(credits.Virtual(17));
            var destroyTarget = Resolver.HookTarget(credits.Virtual(0));
            if (initTarget == 0 || updateTarget == 0 || destroyTarget == 0) return false;

            _vtable = credits.Vftable;
            _lyricsVtable = lyrics.Vftable;
            _init = hooks.CreateHook<InitDelegate>(Initialize, (long)initTarget);
            _update = hooks.CreateHook<UpdateDelegate>(Update, (long)updateTarget);
            _destroy = hooks.CreateHook<DestroyDelegate>(Destroy, (long)destroyTarget);
            // Destroy and init are enabled before update, so by the time any capture runs, both
            // retire paths are already active.
            _destroy.Activate(); _destroy.Enable();
            _init.Activate(); _init.Enable();
            _update.Activate(); _update.Enable();
            Logger.Debug("Credits", "bound native credits lifecycle");
            return true;
        }
        catch (Exception e)
        {
            // Disables whichever hooks were created before the failure, then reports the handler
            // as not installed.
            Dispose();
            Logger.Log("Credits", $"lifecycle unavailable: {e.Message}");
            return false;
        }
    }

    private void Initialize(nint credits)
    {
        // Retires first so a new object at a previously used address does not inherit old progress
        // or old queued speech.
        Retire(credits);
        _init!.OriginalFunction(credits);
        _memory.ResetDiagnostics();
    }

    private void Update(nint credits, float seconds)
    {
        _update!.OriginalFunction(credits, seconds);
        // Runs after the original update so the reads see the state of this frame.
        CaptureUpdate(credits);
    }

    private nint Destroy(nint credits, uint flags)
    {
        // Removes the entry before the object is freed; the original's return value is passed back
        // to the caller unchanged.
        Retire(credits);
        return _destroy!.OriginalFunction(credits, flags);
    }

    internal void Retire(nint credits)
    {
        // A missing entry is a no-op, so retiring twice or retiring an unseen object is harmless.
        if (_openings.Remove(credits, out var opening)) NativeAnnouncements.StopMenu(opening.SpeechOwner);
    }

    internal void CaptureUpdate(nint credits)
    {
        try
        {
            _memory.BeginCapture();
            // Every read below happens inside this scope and goes through the same memory helper;
            // a failed read simply ends this frame's capture.
            using var transaction = _memory.BeginReadScope();
            nuint type;
            if (!_memory.Read(credits, 0, out type, "owner.type")) return;
            // The first field must match the credits vtable found during Install, which rules out
            // freed or unrelated objects.
            if (_vtable == 0 || type != _vtable) { _memory.Fail("owner.typeMismatch"); return; }
            int current, requested;
            byte open;
            if (!_memory.Read(credits, 64, out current, "owner.current") ||
                !_memory.Read(credits, 68, out requested, "owner.requested") ||
                !_memory.Read(credits, 3213, out open, "owner.open")) return;

            // A closed screen, or a current or requested state of 4 or 5, ends the showing and
            // stops its speech.
            if (open == 0 || current is 4 or 5 || requested is 4 or 5)
            {
                Retire(credits);
                return;
            }
            // Speech starts only when the current state is 2 or 3, the requested state is 3 and
            // the open flag is exactly 1.
            if (current is not (2 or 3) || requested != 3 || open != 1) return;
            // The entry is created before the visibility check, so progress survives frames in
            // which the screen is hidden.
            if (!_openings.TryGetValue(credits, out var opening))
                _openings.Add(credits, opening = new Opening());

            byte visible;
            if (!_memory.Read(credits, 3209, out visible, "owner.visible") || visible != 1)
                return;

            CaptureRows(credits, opening);
            CaptureLyrics(credits, opening);
            CaptureSkip(credits, opening);
        }
        catch (Exception e) { _memory.Fail("update: " + e.Message); }
    }

    /// <summary>
    /// Walks rows from NextRow in order and speaks each one once it is on screen; it stops at the
    /// first row that is not ready, so rows are never spoken out of order.
    /// </summary>
    private void CaptureRows(nint credits, Opening opening)
    {
        nint rows; int count, listed, retired;
        if (!_memory.Vector(credits, 3032, 8,
                8192, out rows, out count, "rows") ||
            !_memory.Read(credits, 3056, out listed, "rows.count") ||
            !_memory.Read(credits, 3184, out retired, "rows.retired")) return;
        // The vector length must equal the listed count, and the retired count must lie within
        // 0..count.
        if (listed != count || retired < 0 || retired > count) { _memory.Fail("rows.bounds"); return; }

        float scroll, offset, halfHeight;
        if (!_memory.Read(credits, 3156, out scroll, "rows.scroll") ||
            !_memory.Read(credits, 3172, out offset, "rows.offset") ||
            !_memory.Read(credits, 3188, out halfHeight, "rows.halfHeight")) return;
        // halfHeight is the divisor below, so zero or non-finite geometry is reported as a failure
        // instead of being divided.
        if (!float.IsFinite(scroll) || !float.IsFinite(offset) || !float.IsFinite(halfHeight) || halfHeight == 0)
        { _memory.Fail("rows.geometry"); return; }

        // Rows the native list has already retired are never spoken.
        opening.NextRow = Math.Max(opening.NextRow, retired);
        while (opening.NextRow < count)
        {
            var index = opening.NextRow;
            nint row; int id, kind;
            if (!_memory.Pointer(rows, index * 8, out row, "row") ||
                !_memory.Read(row, 0, out id, "row.id") ||
                !_memory.Read(row, 8, out kind, "row.kind")) return;
            // Each row must carry its own index as its id and have a kind in 0..7.
            if (id != index || kind is < 0 or > 7) { _memory.Fail("row.identity"); return; }
            // Kinds 0 and 7 carry nothing to speak and are passed over.
            if (kind is 0 or 7) { opening.NextRow++; continue; }

            float y;
            if (!_memory.Read(row, 36, out y, "row.y")) return;
            if (!float.IsFinite(y)) { _memory.Fail("row.geometry"); return; }
            // Maps the row into the range -1..1 of the visible area. For example, y -50, scroll
            // 20, offset 0 and halfHeight 100 give -0.3, which is on screen.
            var normalized = ((double)y + scroll + offset) / halfHeight;
            // Rows past the visible range stop the loop, and the same row is retried on a later
            // update.
            if (normalized > 1) return;
            // Rows that have already scrolled off unseen are skipped silently.
            if (normalized < -1) { opening.NextRow++; continue; }
            byte active;
            if (!_memory.Read(row, 4, out active, "row.active") || active != 1) return;
            // An inactive row or unreadable text leaves NextRow unchanged, so the row is retried
            // on the next update.
            if (!ReadRow(row, kind, out var text)) return;
            NativeAnnouncements.Post(text, false, opening.SpeechOwner);
            opening.NextRow++;
        }
    }

    /// <summary>
    /// Builds a row's spoken text from up to three columns, using each column's displayed text only
    /// when it equals the source string.
    /// </summary>
    private bool ReadRow(nint row, int kind, out string text)
    {
        text = "";
        nint source; int sourceKind;
        if (!_memory.Pointer(row, 16, out source, "row.source") ||
            !_memory.Read(source, 4, out sourceKind, "row.sourceKind")) return false;
        // Returns whatever Fail returns, and the row is not spoken.
        if (kind != sourceKind) return _memory.Fail("row.sourceMismatch");
        // Kind 6 has three columns, kind 4 has two and every other kind has one.
        var columns = kind == 6 ? 3 : kind == 4 ? 2 : 1;
        var parts = new List<string>(columns);
        for (var part = 0; part < columns; part++)
        {
            nint rawCell;
            if (!_memory.Pointer(source, 8 + part * 8, out rawCell, "row.columnSource")) return false;
            var rawText = _memory.CString(rawCell, 8192);
            if (rawText == null) return _memory.Fail("row.columnText");
            // Blank source columns are left out, so a two-column row with an empty first cell is
            // read as its second cell alone.
            if (string.IsNullOrWhiteSpace(rawText)) continue;
            nint layout;
            if (!_memory.Pointer(row, 48 + part * 8, out layout, "row.columnLayout")) return false;
            var localized = NativeMenuText.Read(_memory, layout, "text", true);
            // A displayed text that differs from its source is treated as not ready yet; the
            // caller retries on the next update.
            if (string.IsNullOrWhiteSpace(localized) || localized != rawText) return false;
            parts.Add(localized);
        }
        // Columns are joined as, for example, "Director, Name".
        text = string.Join(", ", parts);
        return true;
    }

    /// <summary>
    /// Speaks the current lyric line each time its index changes.
    /// </summary>
    private void CaptureLyrics(nint credits, Opening opening)
    {
        nint lyrics;
        if (!_memory.Pointer(credits, 96, out lyrics, "lyrics")) return;
        nuint type;
        if (!_memory.Read(lyrics, 0, out type, "lyrics.type")) return;
        if (_lyricsVtable == 0 || type != _lyricsVtable) { _memory.Fail("lyrics.typeMismatch"); return; }
        int state;
        byte ready, shown, timed;
        int current;
        // Proceeds only when the lyric state is 3 and the ready, shown and timed flags are all
        // exactly 1.
        if (!_memory.State(lyrics, 56, out state) || state != 3 ||
            !_memory.Read(lyrics, 212, out ready, "lyrics.ready") || ready != 1 ||
            !_memory.Read(lyrics, 213, out shown, "lyrics.shown") || shown != 1 ||
            !_memory.Read(lyrics, 214, out timed, "lyrics.timed") || timed != 1 ||
            !_memory.Read(lyrics, 140, out current, "lyrics.index")) return;
        // The same index is never posted twice in a row.
        if (current == opening.Lyric) return;
        nint rows; int count, listed;
        if (!_memory.Vector(lyrics, 112, 16,
                4096, out rows, out count, "lyrics.rows") ||
            !_memory.Read(lyrics, 136, out listed, "lyrics.count")) return;
        // The current index must fall within 0..count-1 of a vector whose length matches its
        // listed count.
        if (listed != count || current < 0 || current >= count) { _memory.Fail("lyrics.bounds"); return; }
        var text = NativeMenuText.Part(_memory, lyrics, "textLyric", 104, true);
        if (string.IsNullOrWhiteSpace(text)) return;
        NativeAnnouncements.Post(text, false, opening.SpeechOwner);
        // Recorded only after posting, so a line whose text is blank is tried again on later
        // frames.
        opening.Lyric = current;
    }

    /// <summary>
    /// Speaks the skip prompt once, with its icon text placed in front when the icon text is not
    /// blank.
    /// </summary>
    private void CaptureSkip(nint credits, Opening opening)
    {
        if (opening.SkipSpoken) return;
        nint skip;
        if (!_memory.Pointer(credits, 104, out skip, "skip")) return;
        byte shown, ready; nint layout;
        if (!_memory.Read(skip, 56, out shown, "skip.shown") || shown != 1 ||
            !_memory.Read(skip, 58, out ready, "skip.ready") || ready != 1 ||
            !_memory.Pointer(skip, 0, out layout, "skip.layout")) return;
        var text = NativeMenuText.Read(_memory, layout, "textEventSkip", true);
        if (string.IsNullOrWhiteSpace(text)) return;
        var icon = NativeMenuText.Read(_memory, layout, "textEventSkipIcon", true);
        // Blank parts are dropped; for example, icon "A" and text "Skip" give "A Skip", and a
        // blank icon gives just "Skip".
        NativeAnnouncements.Post(string.Join(" ", new[] { icon, text }.Where(s => !string.IsNullOrWhiteSpace(s))), false, opening.SpeechOwner);
        opening.SkipSpoken = true;
    }

    /// <summary>
    /// Disables the hooks and stops queued speech for every open showing.
    /// </summary>
    public void Dispose()
    {
        _update?.Disable(); _init?.Disable(); _destroy?.Disable();
        foreach (var opening in _openings.Values) NativeAnnouncements.StopMenu(opening.SpeechOwner);
        _openings.Clear();
    }
}
