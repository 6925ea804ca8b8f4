/*
 * Exercises the story-text handlers on objects laid out in memory by Native, then reads what
 * reached speech through Heard. The constructor points the handlers' hooks at delegates, so a
 * subtitle or narration detour call runs BuildLine. BuildLine sends the records Line set up
 * through the resolve, speaker and finish detours, in that order. Talk, Entry, Title, Credits and
 * Row write each object at the offsets its handler reads, with the matching type value at offset
 * zero. Spoken flushes the announcement queue with one frame before reading, and Dispose clears
 * the static talk and formatter hooks and resets the voiced-subtitle setting.
 */
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Story text as it reaches speech: dialog and narration lines through the line builders' detours
/// (the game's talk text, speaker and formatter lookups played by the test), the opening callbacks
/// of the character introduction and the story title, the end credits' update, and the message
/// windows' capture.
/// </summary>
public sealed class DialogueTests : IDisposable
{
    /// <summary>
    /// Type values written at offset zero of each object and registered with the handlers; an
    /// object whose first word holds anything else is treated as another class, which several tests
    /// rely on.
    /// </summary>
    private const nuint TalkType = 0x5100, EntryType = 0x5200, TitleType = 0x5300, CreditsType = 0x5400, LyricsType = 0x5500;
    /// <summary>
    /// Owns every block, string and layout the tests allocate; Dispose frees it last.
    /// </summary>
    private readonly Native _native = new();
    private readonly DialogHandler _dialog;
    private readonly Heard _heard = new();
    // What the game's line builder looks up: the speaker's name record, the caption record (its
    // template 16 bytes in) and the formatter's finished text; zero for a lookup that finds nothing.
    private nint _nameRecord, _caption, _finished;

    public DialogueTests()
    {
        // The queue is shared, so lines left by an earlier test would otherwise be heard here;
        // Dispose clears it again.
        NativeAnnouncements.Clear();
        // DialogHandler's constructor is not public, so it is created through reflection with
        // nonPublic set.
        _dialog = (DialogHandler)Activator.CreateInstance(typeof(DialogHandler), true)!;
        // Makes objects built by Talk pass the handler's subtitle type check.
        Static(typeof(DialogHandler), "_subtitleVftable", TalkType);
        // The talk resolver hands back the record it was given; the name lookup resolves through
        // it too, as the game's does, and the formatter finishes into the text it was given.
        Function(typeof(TalkTextSource), "_resolveHook", (Func<nint, nint, nint, nint>)((manager, key, arg) => key));
        // The name lookup sends the name record through ResolveDetour before returning the speaker
        // string at offset 24, so the handler also sees that record resolved and must not take its
        // template for the caption.
        Function(typeof(TalkTextSource), "_speakerHook", (Func<nint, nint, nint, nint>)((manager, key, arg) =>
        {
            Call(typeof(TalkTextSource), "ResolveDetour", manager, _nameRecord, arg);
            return Get<nint>(_nameRecord, 24);
        }));
        // Returns its input, so FinishDetour receives whatever _finished holds, zero included.
        Function(typeof(FormattedText), "_hook", (Func<nint, nint>)(formatter => formatter));
        // Subtitle and narration detour calls run these in place of the game's builder, so each
        // call produces one line from the current Line records.
        Function(_dialog, "_subtitleHook", (Action<nint>)(talk => BuildLine()));
        Function(_dialog, "_narrationHook", (Action<nint, nint, nint>)((talk, request, speaker) => BuildLine()));
        // Returning zero keeps the destructor detour from freeing anything in the test's blocks.
        Function(_dialog, "_subtitleDtorHook", (Func<nint, uint, nint>)((talk, flags) => 0));
    }

    public void Dispose()
    {
        _dialog.Dispose();
        // These hooks are static and capture this instance's records; clearing them keeps later
        // tests from calling into freed memory.
        Static(typeof(TalkTextSource), "_resolveHook", null);
        Static(typeof(TalkTextSource), "_speakerHook", null);
        Static(typeof(FormattedText), "_hook", null);
        // The setting is global and one test flips it, so it goes back to the value a new
        // ModSettings carries.
        Logger.Settings.VoicedSubtitleSpeech = new ModSettings().VoicedSubtitleSpeech;
        NativeAnnouncements.Clear();
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>The game's line builder: resolves the caption, names the speaker, formats it.</summary>
    private void BuildLine()
    {
        // Caption first, speaker second, finished text last; the speaker key passed is ignored
        // because the speaker hook reads _nameRecord.
        Call(typeof(TalkTextSource), "ResolveDetour", (nint)1, _caption, (nint)0);
        Call(typeof(TalkTextSource), "SpeakerDetour", (nint)1, (nint)0, (nint)0);
        // Zero when Line got no finished text, which sends the handler to the caption's raw
        // template.
        Call(typeof(FormattedText), "FinishDetour", _finished);
    }

    /// <summary>A caption: speaker, template and finished text as the game's lookups give them.</summary>
    private void Line(string? speaker, string template, string? finished)
    {
        // Name record holding the name template at 16 and the speaker string at 24; both stay
        // unset for a line without a speaker.
        _nameRecord = _native.Block(32);
        if (speaker != null)
        {
            Set(_nameRecord, 16, _native.String("char_name_template"));
            Set(_nameRecord, 24, _native.String(speaker));
        }
        // Caption record with its template 16 bytes in.
        _caption = _native.Block(24);
        Set(_caption, 16, _native.String(template));
        _finished = finished == null ? 0 : _native.String(finished);
    }

    /// <summary>The subtitle object as the builder receives it.</summary>
    private nint Talk(bool namePlate, bool voiced = false, string ownSpeaker = "")
    {
        // Subtitle object: type at 0, voiced flag at 0xB4, the object's own speaker as a
        // std::string at 0x108, and the name-plate flag at 0x14E.
        nint talk = _native.Block(0x160);
        Set(talk, 0, TalkType);
        Set<byte>(talk, 0xB4, (byte)(voiced ? 1 : 0));
        // Written only when given, so otherwise the name record's speaker is used.
        if (ownSpeaker.Length != 0) _native.StdString(talk + 0x108, ownSpeaker);
        Set<byte>(talk, 0x14E, (byte)(namePlate ? 1 : 0));
        return talk;
    }

    private string[] Spoken()
    {
        // One announcement frame delivers the queued lines to Heard.
        new NativeAnnouncements().OnFrame();
        return _heard.Lines();
    }

    [Fact]
    public void SubtitleLineIsSpokenWithItsSpeakerAndFinishedText()
    {
        Line("Agumon", "Hello, {c1}!", "Hello, Tamer!");

        // The finished text is read instead of the template, so the {c1} code never reaches
        // speech.
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true));

        Assert.Equal(["Agumon: Hello, Tamer!"], Spoken());
    }

    [Fact]
    public void SpeakerComesFromTheObjectFirstAndOnlyWhileTheNamePlateShows()
    {
        Line("Agumon", "Hi.", "Hi.");
        // The object's own speaker is read instead of the name record's Agumon; with the plate
        // hidden, the next line is read without any speaker.
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true, ownSpeaker: "Gabumon"));
        Call(_dialog, "SubtitleDetour", Talk(namePlate: false));
        // Nothing finished: the raw template stands in, its codes stripped on the way to speech;
        // the name's own resolution is not taken for the caption.
        Line("Agumon", "{fc255Look} out!", null);
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true));
        // A blank template with nothing finished yields no line and no stop, so the expected list
        // ends on the line before.
        Line(null, " ", null);
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true));

        // Each later line is preceded by a stop that cuts off the one before.
        Assert.Equal(["Gabumon: Hi.", "[stop]", "Hi.", "[stop]", "Agumon: Look out!"], Spoken());
    }

    [Fact]
    public void VoicedLinesFollowTheSettingAndNarrationIsNeverHeldBack()
    {
        Line(null, "Voiced.", "Voiced.");
        // With the setting off, a voiced subtitle is dropped entirely, so the first "Voiced."
        // never appears.
        Logger.Settings.VoicedSubtitleSpeech = false;
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true, voiced: true));
        Line("Narrator record", "Long ago...", "Long ago...");
        // Narration takes its speaker from the string argument, not from the name record, and is
        // spoken although the setting is off.
        Call(_dialog, "NarrationDetour", Talk(false), (nint)0, _native.String("Narrator"));
        Logger.Settings.VoicedSubtitleSpeech = true;
        Line(null, "Voiced.", "Voiced.");
        // Now the voiced line is read, without a speaker because its name record has none.
        Call(_dialog, "SubtitleDetour", Talk(namePlate: true, voiced: true));

        Assert.Equal(["Narrator: Long ago...", "[stop]", "Voiced."], Spoken());
    }

    [Fact]
    public void DialogIsActiveWhileTheTrackedSubtitleShowsUntilItIsDestroyed()
    {
        Line(null, "Hi.", "Hi.");
        nint talk = Talk(namePlate: false), other = Talk(namePlate: false);
        // Tracking starts with the detour, but the dialog counts as active only once offset 0x48
        // is nonzero.
        Call(_dialog, "SubtitleDetour", talk);
        Assert.False(DialogHandler.IsDialogActive);
        Set(talk, 0x48, 1);
        Assert.True(DialogHandler.IsDialogActive);
        // Another object's destruction leaves it tracked; a reused address of another type does not count.
        Call(_dialog, "SubtitleDtorDetour", other, 1u);
        Assert.True(DialogHandler.IsDialogActive);
        // A foreign type value at offset zero stops the tracked address from counting until the
        // type value returns.
        Set(talk, 0, (nuint)0x9999);
        Assert.False(DialogHandler.IsDialogActive);
        Set(talk, 0, TalkType);
        // Only the tracked object's own destructor ends tracking.
        Call(_dialog, "SubtitleDtorDetour", talk, 1u);
        Assert.False(DialogHandler.IsDialogActive);
    }

    // ----- opening callbacks --------------------------------------------------------------------

    private nint Entry(int current, int next, byte shown, string name, string ability)
    {
        // Introduction entry: type at 0, current and next state at 72 and 76, shown byte at 230,
        // and name and ability layouts at 168 and 184.
        nint entry = _native.Block(240);
        Set(entry, 0, EntryType);
        Set(entry, 72, current);
        Set(entry, 76, next);
        Set(entry, 230, shown);
        Set(entry, 168, _native.Layout(("textName00", name)));
        Set(entry, 184, _native.Layout(("textName01", ability)));
        return entry;
    }

    private nint Title(int current, int next, byte opened)
    {
        // Title: type at 0, current and next state at 64 and 68, opened byte at 113; byte 114 is
        // set on every title built here.
        nint title = _native.Block(120);
        Set(title, 0, TitleType);
        Set(title, 64, current);
        Set(title, 68, next);
        Set(title, 113, opened);
        Set<byte>(title, 114, 1);
        return title;
    }

    [Fact]
    public void CharacterIntroductionSpeaksNameAndAbility()
    {
        var introduction = new CharacterIntroductionHandler();
        Member(introduction, "_vtable", EntryType);

        // Moving from state 2 to 3 while shown reads the name and ability joined by a comma.
        introduction.CaptureOpening(Entry(2, 3, 1, "Agumon", "Pepper Breath"));

        Assert.Equal(["Agumon, Pepper Breath"], Spoken());
    }

    [Fact]
    public void StoryTitleIsAnnouncedWhenItOpens()
    {
        var title = new EventTitleHandler();
        Member(title, "_vtable", TitleType);

        title.CaptureOpening(Title(2, 3, 1));

        // The title speaks the mod's own StartupGameTitle text, nothing taken from the object.
        Assert.Equal([ModText.Get("StartupGameTitle")], Spoken());
    }

    [Fact]
    public void OpeningsSpeakOnlyOnTheShownChangeToState3OfTheirOwnType()
    {
        var introduction = new CharacterIntroductionHandler();
        var title = new EventTitleHandler();
        Member(introduction, "_vtable", EntryType);
        Member(title, "_vtable", TitleType);

        // Rejected in turn: already in state 3, not shown, another class's type value, and an
        // empty name whose ability alone is not read.
        introduction.CaptureOpening(Entry(3, 3, 1, "Staying", ""));
        introduction.CaptureOpening(Entry(2, 3, 0, "Hidden", ""));
        nint foreign = Entry(2, 3, 1, "Foreign", "");
        Set(foreign, 0, TitleType);
        introduction.CaptureOpening(foreign);
        introduction.CaptureOpening(Entry(2, 3, 1, "", "Nameless"));
        // An empty ability is left out, so only the name is spoken.
        introduction.CaptureOpening(Entry(2, 3, 1, "Gabumon", ""));
        // Neither a title that is not opened nor a change to state 2 is announced.
        title.CaptureOpening(Title(2, 3, 0));
        title.CaptureOpening(Title(1, 2, 1));

        Assert.Equal(["Gabumon"], Spoken());
    }

    // ----- end credits --------------------------------------------------------------------------

    private (CreditsHandler Handler, nint Credits) Credits(params nint[] rows)
    {
        // The handler recognises both the credits and the lyrics type values.
        var handler = new CreditsHandler();
        Member(handler, "_vtable", CreditsType);
        Member(handler, "_lyricsVtable", LyricsType);
        // Credits: type at 0, current and next state 3 at 64 and 68, flags at 3209 and 3213, the
        // row vector at 3032 with its count at 3056, and 200 at 3188; the tests move the scroll
        // value at 3156.
        nint credits = _native.Block(3220);
        Set(credits, 0, CreditsType);
        Set(credits, 64, 3);
        Set(credits, 68, 3);
        Set<byte>(credits, 3209, 1);
        Set<byte>(credits, 3213, 1);
        _native.Vector(credits, 3032, rows);
        Set(credits, 3056, rows.Length);
        Set(credits, 3188, 200f);
        return (handler, credits);
    }

    /// <summary>A credit row of its columns at height <paramref name="y"/>, laid out as shown.</summary>
    private nint Row(int id, int kind, float y, params string[] columns)
    {
        // Row: id at 0, a set byte at 4, kind at 8, source pointer at 16 and height at 36; each
        // column goes to the source as a string from offset 8 and to the row as a layout from
        // offset 48, eight bytes apart.
        nint row = _native.Block(80), source = _native.Block(32);
        Set(row, 0, id);
        Set<byte>(row, 4, 1);
        Set(row, 8, kind);
        Set(row, 16, source);
        Set(row, 36, y);
        Set(source, 4, kind);
        for (int i = 0; i < columns.Length; i++)
        {
            Set(source, 8 + i * 8, _native.String(columns[i]));
            Set(row, 48 + i * 8, _native.Layout(("text", columns[i])));
        }
        return row;
    }

    [Fact]
    public void CreditRowsAreSpokenOnceEachAsTheyScrollOn()
    {
        var (handler, credits) = Credits(Row(0, 4, -100, "Director", "A. Person"), Row(1, 0, 0),
            Row(2, 1, 400, "Music"), Row(3, 1, -500, "Gone"));

        // At scroll zero only the row at -100 is read; the row without columns says nothing, and
        // the rows at 400 and -500 are not read.
        handler.CaptureUpdate(credits);
        string[] first = Spoken();
        // Scrolling brings the third row on screen; the last, already scrolled past, is skipped.
        Set(credits, 3156, -300f);
        handler.CaptureUpdate(credits);
        // A repeated update with nothing new adds no speech, because each row is read once.
        handler.CaptureUpdate(credits);

        Assert.Equal(["Director, A. Person"], first);
        Assert.Equal(["Director, A. Person", "Music"], Spoken());
    }

    [Fact]
    public void LyricsSpeakOnEachNewLineAndTheSkipPromptOnceAndClosingStartsOver()
    {
        var (handler, credits) = Credits(Row(0, 1, 0, "Staff"));
        // The lyrics hang at credits+96 and the skip prompt at credits+104; the lyrics object
        // carries its own type value and state pair.
        nint lyrics = _native.Block(216), skip = _native.Block(64);
        Set(credits, 96, lyrics);
        Set(lyrics, 0, LyricsType);
        Set(lyrics, 56, 3);
        Set(lyrics, 60, 3);
        Set<byte>(lyrics, 212, 1);
        Set<byte>(lyrics, 213, 1);
        Set<byte>(lyrics, 214, 1);
        // Lyric text layout at 104, a four-entry vector at 112, and 2 at 136.
        Set(lyrics, 104, _native.Layout(("textLyric", "La la la")));
        _native.Vector(lyrics, 112, 0, 0, 0, 0);
        Set(lyrics, 136, 2);
        Set(credits, 104, skip);
        // Icon text, then prompt text, joined by a space, giving "Menu button Skip".
        Set(skip, 0, _native.Layout(("textEventSkip", "Skip"), ("textEventSkipIcon", "Menu button")));
        Set<byte>(skip, 56, 1);
        Set<byte>(skip, 58, 1);

        handler.CaptureUpdate(credits);
        // The second update adds nothing, because the lyric and the skip prompt were already read.
        handler.CaptureUpdate(credits);
        // A new value at 140 counts as a new lyric line, so the unchanged text is read again.
        Set(lyrics, 140, 1);
        handler.CaptureUpdate(credits);
        string[] open = Spoken();
        // Closing retires the instance and cuts its speech: opened again at the same address, it
        // starts from the top.
        Set(credits, 68, 4);
        // Next state 4 closes the credits and stops speech; back at state 3, the same address is
        // read again from the first row.
        handler.CaptureUpdate(credits);
        Set(credits, 68, 3);
        handler.CaptureUpdate(credits);

        Assert.Equal(["Staff", "La la la", "Menu button Skip", "La la la"], open);
        Assert.Equal([.. open, "[stop]", "Staff", "La la la", "Menu button Skip"], Spoken());
    }

    // ----- message windows ----------------------------------------------------------------------

    [Fact]
    public void SelectionMessagesReadTheBodyAndEveryOptionOrNothing()
    {
        // Window with its layout at 0x20 and its option count at 0x4C.
        var source = new MessageTextSource("Test");
        nint window = _native.Block(0x50);
        Set(window, 0x20, _native.Layout(("textMsg", "Save the game?"), ("textItem01", "Yes"), ("textItem02", "No"), ("textItem03", "")));
        Set(window, 0x4C, 2);

        // With two options, the body is read first and then each option on its own line.
        source.CaptureBuilt(window, MessageTextSource.Layout.Selection, true);
        string? options = source.Message;
        Set(window, 0x4C, 3);
        // Three options where the third is empty: nothing is captured, and Message becomes null.
        source.CaptureBuilt(window, MessageTextSource.Layout.Selection, true);

        Assert.Equal("Save the game?\nYes\nNo", options);
        Assert.Null(source.Message);
        // Both captures count, the empty one included.
        Assert.Equal(2, source.Version);
    }

    [Fact]
    public void SpokenTextLosesTheGamesFormatCodes()
    {
        // Codes vanish, a {pf(...)} code keeps its last choice, a colour code keeps its inner text
        // with nested codes removed, and trailing space is trimmed.
        Assert.Equal("Press Confirm to talk to Agumon",
            TextProcessor.Process("{is05000}}Press {pf(A/Cross/Confirm)} to talk to {fc999Agu{n1}mon}{d3}{fa2}{sub1}{image(a.png)}{x} "));
    }
}
