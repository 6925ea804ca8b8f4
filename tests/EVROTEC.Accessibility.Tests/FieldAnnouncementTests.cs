using System.Numerics;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// What the field says on its own: the area name and compass turns sampled each field frame, the
/// field log's new rows through its dispatch detour, ladder climbs and beam crossings through
/// their start and update detours, and the sprint state through the action read and the frame.
/// All of them read one ready field laid out here: the scene global, the scene and its field data.
/// </summary>
public sealed class FieldAnnouncementTests : IDisposable
{
    private const nuint PanelType = 0x6100, LadderType = 0x6200, BeamType = 0x6300;
    private readonly Native _native = new();
    private readonly Heard _heard = new();
    private readonly nint _global, _data;

    public FieldAnnouncementTests()
    {
        NativeAnnouncements.Clear();
        _global = _native.Block(8);
        nint scene = _native.Block(3376);
        _data = _native.Block(0x2600);
        Set(_global, 0, scene);
        Set(scene, 3368, _data);
        // Native state 2: the field is ready.
        Set(_data, 0, 2);
        FieldReady.Initialize((nuint)_global);
        FieldReady.Sample();
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)_global);
    }

    public void Dispose()
    {
        FieldReady.Initialize(0);
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)0);
        Static(typeof(MovementGate), "_inPlayerUpdate", false);
        Static(typeof(MovementGate), "_canWalk", false);
        Static(typeof(CurrentMap), "_id", 0);
        Static(typeof(FieldLadders), "_vtable", (nuint)0);
        Static(typeof(FieldWallTraversal), "_vtable", (nuint)0);
        Static(typeof(SDLController), "_initialized", false);
        Static(typeof(SDLController), "_gamepad", (nint)0);
        ((bool[])typeof(SDLController).GetField("_buttonState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!)[7] = false;
        Logger.Settings.PersistentSprint = false;
        NativeAnnouncements.Clear();
        _heard.Dispose();
        _native.Dispose();
    }

    private string[] Spoken()
    {
        new NativeAnnouncements().OnFrame();
        return _heard.Lines();
    }

    // ----- area name and compass ----------------------------------------------------------------

    private nint Camera(float yaw)
    {
        nint inner = _native.Block(460);
        Set(_data, 688, inner);
        Set(inner, 456, yaw);
        return inner;
    }

    [Fact]
    public void AreaNameIsSpokenOnArrivalAndTheCompassWhenTheCameraTurns()
    {
        Static(typeof(CurrentMap), "_id", 11003);
        Text("field_name", "11003", "Harbor");
        nint camera = Camera(0);
        var field = new FieldAnnouncements((nuint)_global);

        field.Sample(true);
        Set(camera, 456, -MathF.PI / 2);
        field.Sample(true);
        field.Sample(true);

        Assert.Equal(["Harbor", ModText.Get("CompassEast")], Spoken());
    }

    [Fact]
    public void CompassTurnsAfterABreakAreTakenQuietlyAndAnAreaIsNamedOncePerName()
    {
        Static(typeof(CurrentMap), "_id", 11003);
        Text("field_name", "11003", "Harbor");
        Text("field_name", "11004", "Harbor");
        nint camera = Camera(0);
        var field = new FieldAnnouncements((nuint)_global);
        field.Sample(true);

        // Out of play, then in the camera's mode without a facing: each turn after is the first.
        field.Sample(false);
        Set(camera, 456, -MathF.PI / 2);
        field.Sample(true);
        Set(_data, 940, 1);
        Set(camera, 456, MathF.PI / 2);
        field.Sample(true);
        Set(_data, 940, 0);
        field.Sample(true);
        Set(camera, 456, 0f);
        field.Sample(true);
        // The next map shares the name; the one after has none yet, then gets it.
        Static(typeof(CurrentMap), "_id", 11004);
        field.Sample(true);
        Static(typeof(CurrentMap), "_id", 11005);
        field.Sample(true);
        Text("field_name", "11005", "Pier");
        field.Sample(true);

        Assert.Equal(["Harbor", ModText.Get("CompassNorth"), "Pier"], Spoken());
    }

    [Fact]
    public void CompassRoundsToEightPointsInTheMapsNorth()
    {
        Assert.Equal(ModText.Get("CompassNorth"), Compass.Direction(-0.17f, -1));
        Assert.Equal(ModText.Get("CompassNortheast"), Compass.Direction(1, -1));
        Assert.Equal(ModText.Get("CompassSouth"), Compass.Direction(0, 1));
        // This map's north is turned a quarter from the map's up.
        Static(typeof(CurrentMap), "_id", 10104);
        Assert.Equal(ModText.Get("CompassEast"), Compass.Direction(0, -1));
    }

    // ----- field log ----------------------------------------------------------------------------

    /// <summary>
    /// One field log dispatch of a queued entry of <paramref name="kind"/>: the game's dispatch
    /// adds <paramref name="added"/> rows, the last showing the fields of <paramref name="mask"/>.
    /// </summary>
    private void Dispatch(int kind, (int Before, int After) levels, uint mask, int added, params (string Node, string Text)[] texts)
    {
        var log = new NativeFieldLog();
        Member(log, "_vtable", PanelType);
        nint panel = _native.Block(0x128), rows = _native.Block(9 * 8), entry = _native.Block(0x38), queue = _native.Block(8);
        Set(panel, 0, PanelType);
        Set(panel, 0xD8, rows);
        Set(panel, 0xE0, rows);
        Set(panel, 0x118, queue);
        Set<ulong>(panel, 0x120, 1);
        Set(queue, 0, entry);
        Set(entry, 0x18, kind);
        Set(entry, 0x30, levels.Before);
        Set(entry, 0x34, levels.After);
        nint cell = _native.Block(0xC0);
        Set<byte>(cell, 0x8D, 1);
        Set(cell, 0xB8, mask);
        Set(cell, 0x40, _native.Layout(texts));
        Function(log, "_dispatch", (Func<nint, byte>)(_ =>
        {
            for (int i = 0; i < added; i++) Set(rows, i * 8, cell);
            Set(panel, 0xE0, rows + added * 8);
            return 1;
        }));

        Call(log, "Dispatch", panel);
    }

    [Fact]
    public void NewFieldLogRowIsSpokenWithItsLevelChange()
    {
        Text("common_message", "128", "Lv.");

        Dispatch(5, (12, 14), 0x2 | 0x40, 1, ("textName", "Agumon"));

        Assert.Equal(["Agumon, Lv. 12 to 14"], Spoken());
    }

    [Fact]
    public void FieldLogRowsSpeakOnlyWholeChangesFromASingleNewRow()
    {
        Text("common_message", "128", "Lv.");
        // Percentages need both sides; placeholder text is not spoken.
        Dispatch(1, (0, 0), 0x1 | 0x4, 1, ("textLog", "Bond"), ("textPerNumBefore", "10%"), ("textPerNumAfter", "20%"));
        Dispatch(1, (0, 0), 0x1 | 0x4, 1, ("textLog", "Bond"), ("textPerNumBefore", "10%"), ("textPerNumAfter", ""));
        Dispatch(1, (0, 0), 0x1 | 0x8, 1, ("textLog", "DummyText"), ("textPt", "5 pt"));
        // A queued level that falls is no level-up; other kinds read the levels from the row.
        Dispatch(5, (14, 12), 0x2 | 0x40, 1, ("textName", "Agumon"));
        Dispatch(2, (0, 0), 0x40, 1, ("textLvAfter", "Lv."), ("textLvNumAfter", "3"));
        // A dispatch that adds no row, or more than one, says nothing.
        Dispatch(1, (0, 0), 0x1, 0, ("textLog", "None"));
        Dispatch(1, (0, 0), 0x1, 2, ("textLog", "Two"));

        Assert.Equal(["Bond, 10% to 20%", "5 pt", "Lv., 3"], Spoken());
    }

    // ----- ladders and beams --------------------------------------------------------------------

    private nint Ladder()
    {
        Static(typeof(FieldLadders), "_vtable", LadderType);
        nint system = _data + FieldLadders.SystemOffset;
        Set(system, 0, LadderType);
        return system;
    }

    private static void Climb(nint system, int kind, int index, int phase)
    {
        Set(system, 452, kind);
        Set(system, 456, index);
        Set<byte>(system, 460, 1);
        Set(system, 464, phase);
    }

    /// <summary>The climbing observer, its start returning <paramref name="started"/> and its update running <paramref name="update"/>.</summary>
    private static LadderClimbing Climbing(Func<ulong> started, Action update)
    {
        var climbing = new LadderClimbing();
        Function(climbing, "_start", (Func<nint, nint, ulong>)((system, selection) => started()));
        Function(climbing, "_update", (Action<nint, float>)((system, dt) => update()));
        return climbing;
    }

    [Fact]
    public void LadderClimbIsAnnouncedAtItsStartAndItsEnd()
    {
        nint system = Ladder();
        int phase = 1;
        var climbing = Climbing(() => 1, () => Climb(system, phase == 0 ? -1 : 0, phase == 0 ? -1 : 3, phase));
        Climb(system, 0, 3, 1);

        Call(climbing, "Start", system, (nint)0);
        phase = 5;
        Call(climbing, "Update", system, 0f);
        phase = 0;
        Call(climbing, "Update", system, 0f);

        Assert.Equal([ModText.Get("ClimbingStarted"), ModText.Get("ClimbingFinished")], Spoken());
    }

    [Fact]
    public void ClimbsStartOnceAndEndSilentlyWhenTheFieldOrTheReadingChanges()
    {
        nint system = Ladder();
        ulong started = 1;
        (int Kind, int Index, int Phase) after = (-1, -1, 0);
        var climbing = Climbing(() => started, () => Climb(system, after.Kind, after.Index, after.Phase));
        Climb(system, 0, 3, 1);
        Call(climbing, "Start", system, (nint)0);
        Call(climbing, "Start", system, (nint)0);

        // The field is entered again before the climb ends.
        Set(_data, 0, 0);
        FieldReady.Sample();
        Set(_data, 0, 2);
        FieldReady.Sample();
        Call(climbing, "Update", system, 0f);
        // Neither a later phase nor a start whose low byte is clear is a fresh start.
        Climb(system, 0, 3, 3);
        Call(climbing, "Start", system, (nint)0);
        Climb(system, 0, 4, 1);
        started = 0x100;
        Call(climbing, "Start", system, (nint)0);
        // An idle reading that still names a ladder is not an end.
        started = 1;
        Call(climbing, "Start", system, (nint)0);
        after = (0, 4, 0);
        Call(climbing, "Update", system, 0f);
        after = (-1, -1, 0);
        Call(climbing, "Update", system, 0f);

        Assert.Equal([ModText.Get("ClimbingStarted"), "[stop]", ModText.Get("ClimbingStarted")], Spoken());
    }

    /// <summary>The beam system, in phase 1 crossing from entry 0 to entry 2, and its observer.</summary>
    private (BeamCrossing Beam, nint System) Beam(Func<int> phaseAfterUpdate)
    {
        Static(typeof(FieldWallTraversal), "_vtable", BeamType);
        nint system = _data + FieldWallTraversal.SystemOffset, entries = _native.Block(3 * 0xF0);
        Set(system, 0, BeamType);
        Set<byte>(system, 0x174, 1);
        Set(system, 0x110, entries);
        Set(system, 0x118, entries + 3 * 0xF0);
        Set(entries + 0 * 0xF0, 0x40, new Vector3(1, 0, 1));
        Set(entries + 2 * 0xF0, 0x40, new Vector3(1, 0, 9));
        Set(system, 0x178, 1);
        Set(system, 0x17C, 0);
        Set(system, 0x1B8, 2);
        var beam = new BeamCrossing();
        Member(beam, "_installed", true);
        Function(beam, "_start", (Action<nint, int>)((s, index) => { }));
        Function(beam, "_input", (Action<nint, nint>)((s, direction) => { }));
        Function(beam, "_update", (Action<nint, float>)((s, dt) => Set(s, 0x178, phaseAfterUpdate())));
        return (beam, system);
    }

    [Fact]
    public void BeamCrossingIsAnnouncedAndGuidesToItsFarEnd()
    {
        int phase = 2;
        var (beam, system) = Beam(() => phase);

        Call(beam, "Start", system, 0);
        Call(beam, "Input", system, (nint)0);
        beam.Sample(true);
        var destination = BeamCrossing.Current;
        Call(beam, "Update", system, 0f);
        phase = 0;
        Call(beam, "Update", system, 0f);

        Assert.Equal(new Vector3(1, 0, 9), destination?.Position);
        Assert.True(BeamCrossing.IsDestination(destination!.Identity));
        Assert.Null(BeamCrossing.Current);
        Assert.Equal([ModText.Get("CrossingStarted"), ModText.Get("CrossingFinished")], Spoken());
        beam.Dispose();
    }

    [Fact]
    public void BeamDestinationHoldsOnlyForFramesWithCrossingInput()
    {
        var (beam, system) = Beam(() => 1);
        // Input before the crossing was seen to start guides nowhere.
        Call(beam, "Input", system, (nint)0);
        beam.Sample(true);
        Assert.Null(BeamCrossing.Current);

        Call(beam, "Start", system, 0);
        beam.Sample(true);
        Assert.Null(BeamCrossing.Current);
        Call(beam, "Input", system, (nint)0);
        beam.Sample(false);
        beam.Sample(true);
        Assert.Null(BeamCrossing.Current);
        Call(beam, "Input", system, (nint)0);
        beam.Sample(true);
        Assert.NotNull(BeamCrossing.Current);
        beam.Sample(true);
        Assert.Null(BeamCrossing.Current);
        beam.Dispose();
    }

    // ----- sprint -------------------------------------------------------------------------------

    private FieldSprintHandler Sprint(Func<byte> native)
    {
        var sprint = (FieldSprintHandler)Activator.CreateInstance(typeof(FieldSprintHandler), true)!;
        Function(sprint, "_actionHook", (Func<nint, int, byte>)((controller, action) => native()));
        return sprint;
    }

    /// <summary>One frame: the player update reads <paramref name="action"/>, then the field frame and the render frame run.</summary>
    private static byte Frame(FieldSprintHandler sprint, int action = 14, bool inUpdate = true)
    {
        Static(typeof(MovementGate), "_inPlayerUpdate", inUpdate);
        byte read = (byte)Call(sprint, "ReadAction", (nint)0, action)!;
        Static(typeof(MovementGate), "_inPlayerUpdate", false);
        Call(sprint, "OnFieldFrame", true);
        sprint.OnFrame();
        return read;
    }

    [Fact]
    public void SprintChangesOfTheGameAreSpokenOnce()
    {
        byte held = 1;
        var sprint = Sprint(() => held);

        Frame(sprint);
        Frame(sprint);
        held = 0;
        Frame(sprint);

        Assert.Equal([ModText.Get("SprintOn"), "[stop]", ModText.Get("SprintOff")], Spoken());
    }

    [Fact]
    public void SprintCountsOnlyTheActionInThePlayerUpdateAndTheToggleReplacesIt()
    {
        byte held = 1;
        var sprint = Sprint(() => held);
        Assert.Equal(1, Frame(sprint, action: 13));
        Assert.Equal(1, Frame(sprint, inUpdate: false));

        // Persistent sprint: each L3 press flips the toggle, whatever the game reads.
        Logger.Settings.PersistentSprint = true;
        Static(typeof(MovementGate), "_canWalk", true);
        Static(typeof(SDLController), "_initialized", true);
        Static(typeof(SDLController), "_gamepad", (nint)1);
        bool[] buttons = (bool[])typeof(SDLController).GetField("_buttonState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        held = 0;
        buttons[7] = true;
        sprint.OnFrame();
        Assert.Equal(1, Frame(sprint));
        buttons[7] = false;
        sprint.OnFrame();
        buttons[7] = true;
        sprint.OnFrame();
        held = 1;
        Assert.Equal(0, Frame(sprint));

        Assert.Equal([ModText.Get("SprintOn"), "[stop]", ModText.Get("SprintOff")], Spoken());
        sprint.Dispose();
    }
}
