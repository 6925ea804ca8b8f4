using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using EVROTEC.Accessibility.Navigation;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The navigate-to-nearby overlay as the program drives it: each frame the field update runs
/// through MovementGate's detours (the player update, in which the player moves, then the
/// completed update, which prepares the list), the presented frame opens the gate, and the
/// overlay reads a virtual pad attached to the real SDL3 library. Two ladders stand on the navmesh
/// that PathFinderTests' stand-in Detour functions serve.
/// </summary>
public sealed unsafe class FieldNavMenuTests : IDisposable
{
    // SDL3.dll in the output folder, the library SDLController loads from the mod folder.
    [DllImport("SDL3.dll")]
    private static extern uint SDL_AttachVirtualJoystick(nint desc);
    [DllImport("SDL3.dll")]
    private static extern nint SDL_OpenJoystick(uint id);
    [DllImport("SDL3.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_SetJoystickVirtualButton(nint joystick, int button, [MarshalAs(UnmanagedType.U1)] bool down);
    [DllImport("SDL3.dll")]
    private static extern void SDL_CloseJoystick(nint joystick);
    [DllImport("SDL3.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_DetachVirtualJoystick(uint id);

    private readonly Native _native = new();
    private readonly Heard _heard = new();
    private readonly FieldNavMenuHandler _menu;
    private readonly uint _padId;
    private readonly nint _pad;

    public FieldNavMenuTests()
    {
        // Scene global -> scene -> ready field data; the operated player, whose agent (state 1)
        // holds its collision wrapper; an empty physics world; the navmesh under the field data.
        nint global = _native.Block(8), scene = _native.Block(0xD30), data = _native.Block(0x2600);
        nint playable = _native.Block(0x100), player = _native.Block(0x700), physics = _native.Block(0x90), world = _native.Block(0x48);
        Set(global, 0, scene);
        Set(scene, 0xD28, data);
        Set(scene, 2624, playable);
        Set(scene, 0xCD8, physics);
        Set(data, 0, 2);
        Set(playable, 232, player);
        Set(player, 0x334, 1);
        Set(player, 0x340, NavigationReadersTests.Body(_native.Block, 1, -1, 10, 0).Wrapper);
        Set(physics, 0x88, world);
        Set(world, 0, (nuint)0x5000);
        Set(world, 8, _native.Block(0x80));
        Static(typeof(NativePlayerFilter), "_worldVtable", (nuint)0x5000);
        PathFinderTests.Navmesh(data, _native.Block);
        // Placed ladders 10 m and 3 m east of the player, on polygons 0x202 and 0x404, which a
        // search from the player's polygon 0x101 reaches.
        PathFinderTests._searches[0x101] = (PathFinderTests.Success, [0x101, 0x404, 0x202], [(0x101, 0), (0x404, 1), (0x202, 2)]);
        Static(typeof(FieldLadders), "_vtable", (nuint)0x1000);
        Static(typeof(FieldLadders), "_yaw", (nuint)(delegate* unmanaged<nint, float>)&FieldTraversalTests.Yaw);
        nint ladders = data + FieldLadders.SystemOffset;
        Set(ladders, 0, (nuint)0x1000);
        Set<byte>(ladders, 0x1C1, 1);
        Set<byte>(ladders, 0x1C3, 1);
        _native.Vector(ladders, 0x130, FieldTraversalTests.Ladder(_native.Block, new(10, 0, 0), 5, true),
            FieldTraversalTests.Ladder(_native.Block, new(3, 0, 0), 5, true));
        Static(typeof(CurrentMap), "_id", 20903);

        // The player update calls the move, as it does while the player has control.
        Function(typeof(MovementGate), "_moveHook", (Func<float, nint, nint, nint, nint, float, nint, ulong>)((_, _, _, _, _, _, _) => 0));
        Function(typeof(MovementGate), "_updateHook", (Action<nint, float>)((_, dt) =>
            Call(typeof(MovementGate), "MoveDetour", dt, (nint)0, (nint)0, (nint)0, (nint)0, 0f, (nint)0)));
        Function(typeof(MovementGate), "_fieldUpdateHook", (Action<nint, float>)((controller, dt) =>
            Call(typeof(MovementGate), "UpdateDetour", controller, dt)));
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)global);
        Static(typeof(MovementGate), "_available", true);
        Static(typeof(InputProcessorGate), "_hooked", true);
        ClearFieldCallbacks();
        FieldReady.Initialize((nuint)global);
        FieldPlayer.Initialize((nuint)global);
        FieldNavigator.Initialize(PathFinderTests.Finder((nuint)global));
        _menu = FieldNavMenuHandler.Initialize(AppContext.BaseDirectory)!;

        // A virtual pad of the gamepad type gets SDL's own mapping, joystick button n to gamepad
        // button n for the buttons in its mask (south to d-pad right).
        Assert.True(SDLController.Initialize(AppContext.BaseDirectory));
        nint desc = _native.Block(136);
        Set(desc, 0, 136u);                       // version: the size of SDL_VirtualJoystickDesc
        Set(desc, 4, (ushort)1);                  // SDL_JOYSTICK_TYPE_GAMEPAD
        Set(desc, 14, (ushort)15);                // nbuttons
        Set(desc, 28, 0x7FFFu);                   // button_mask
        _padId = SDL_AttachVirtualJoystick(desc);
        _pad = SDL_OpenJoystick(_padId);
    }

    public void Dispose()
    {
        SDL_CloseJoystick(_pad);
        SDL_DetachVirtualJoystick(_padId);
        SDLController.Shutdown();
        InputSuppression.Set(false);
        MovementGate.Dispose();
        foreach (var name in (string[])["_moveHook", "_updateHook", "_fieldUpdateHook"])
            Static(typeof(MovementGate), name, null);
        ClearFieldCallbacks();
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)0);
        Static(typeof(InputProcessorGate), "_hooked", false);
        Static(typeof(FieldNavigator), "Instance", null);
        Static(typeof(NativePlayerFilter), "_worldVtable", (nuint)0);
        Static(typeof(FieldLadders), "_vtable", (nuint)0);
        Static(typeof(FieldLadders), "_yaw", (nuint)0);
        Static(typeof(CurrentMap), "_id", 0);
        FieldReady.Initialize(0);
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>Drops the field-frame callbacks, those an earlier test's handlers registered too.</summary>
    private static void ClearFieldCallbacks()
    {
        Static(typeof(MovementGate), "_fieldFrame", null);
        Static(typeof(MovementGate), "_completedFieldFrame", null);
        ((System.Collections.IList)typeof(MovementGate).GetField("FieldCallbacks", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
    }

    /// <summary>One frame: the field update, the presented frame, then the overlay.</summary>
    private void Frame()
    {
        Call(typeof(MovementGate), "FieldUpdateDetour", (nint)0, 1 / 60f);
        Call(typeof(MovementGate), "OnFramePresented");
        _menu.OnFrame();
    }

    private void Press(int button)
    {
        SDL_SetJoystickVirtualButton(_pad, button, true);
        Frame();
        SDL_SetJoystickVirtualButton(_pad, button, false);
        Frame();
    }

    private bool Prepared() => Read(_menu, "_snap") is { } list && !(bool)Read(list, "Pending")!;

    [Fact]
    public void R3ListsTheNearerLadderDownTheFartherAStartsGuidanceToItAndBCloses()
    {
        // The list is prepared over field frames, as many as its time budget needs.
        for (int frame = 0; frame < 200 && !Prepared(); frame++) Frame();

        Press(SDLController.BTN_RIGHT_STICK);
        Press(SDLController.BTN_DPAD_DOWN);
        // A closes the overlay and the navigator takes the start on the next field frame.
        Press(SDLController.BTN_SOUTH);
        Frame();
        Assert.True(FieldNavigator.Instance.TryGetBeep(out var beep, out _));
        // Opened again while guiding, B closes it.
        Press(SDLController.BTN_RIGHT_STICK);
        Press(SDLController.BTN_EAST);

        string up = ModText.Get("NavLadderUp"), east = ModText.Get("CompassEast");
        string title = ModText.Get("NavTitle"), header = ModText.Get("NavTraversal"), nearer = $"{up}, {east}, 3 meters, 1 of 2";
        Assert.Equal(new Vector3(10, 0, 0), new Vector3(beep.X, beep.Y, beep.Z));
        Assert.Equal([title, header, nearer, "[stop]", $"{up}, {east}, 10 meters, 2 of 2", "[stop]",
            ModText.Format("NavStarted", up, "10"), "[stop]", title, header, nearer, "[stop]", ModText.Get("NavClosed")],
            _heard.Lines());
    }

    [Fact]
    public void ACreatureOrExitMetBeforeItsNameIsCapturedIsNamedOnceTheCaptureHoldsIt()
    {
        // A character whose model id is the standard string at 232.
        nint enemy = _native.Block(264);
        _native.StdString(enemy + 232, "char_gabu01");
        string Names() => $"{Call(_menu, "ResolveName", (nuint)enemy, 2)}, {Call(_menu, "ResolveTransitionName", "col_d0917_01")}";

        Assert.Equal($"{ModText.Get("NavEnemy")}, {ModText.Get("NavExit")}", Names());
        Native.Text("char_name", "char_gabu01", "Gabumon");
        Native.Text("field_name", "20917", "Lighthouse");
        Assert.Equal("Gabumon, Lighthouse", Names());
    }
}
