using System.Reflection;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The field audio loop over a laid-out field (scene, field data, player, NPC system), feeding the
/// spatial audio engine on the native stand-ins.
/// </summary>
public sealed unsafe class FieldAudioTests : IDisposable
{
    // Offsets from the handler and the readers it calls.
    private const int SceneFieldData = 3368, ScenePlayable = 2624, PlayableCharacter = 232;
    private const int NpcSystem = 4912, VecBegin = 0x138, VecEnd = 0x140, RecordChar = 0x28, RecordRow = 0x08;
    private const int RowStaticIcon = 0x9C, CharVisible = 0x5C1, CharFade = 0x598, FadeState = 0x30, CharPos = 0x650;

    private readonly List<nint> _blocks = [];
    private readonly nint _global, _fieldData, _npcs;
    private readonly SpatialAudioEngine _engine;
    private readonly FieldAudioHandler _handler;

    public FieldAudioTests()
    {
        Logger.Settings.SpeakOnlyWhenFocused = false;
        _global = Block(8);
        nint scene = Block(4096);
        _fieldData = Block(0x4000);
        nint playable = Block(256);
        Marshal.WriteIntPtr(_global, scene);
        Marshal.WriteIntPtr(scene, SceneFieldData, _fieldData);
        Marshal.WriteIntPtr(scene, ScenePlayable, playable);
        // The playable vtable is left zero: with no game image the expected one resolves to zero too.
        Marshal.WriteIntPtr(playable, PlayableCharacter, Character(0, 0, 0));
        Marshal.WriteInt32(_fieldData, 0, 2); // native ready state
        _npcs = Block(64 * 8);
        Marshal.WriteIntPtr(_fieldData, NpcSystem + VecBegin, _npcs);
        Marshal.WriteIntPtr(_fieldData, NpcSystem + VecEnd, _npcs);

        FieldReady.Initialize((nuint)_global);
        FieldReady.Sample();
        FieldPlayer.Initialize((nuint)_global);
        FieldPlayer.Sample(true);
        typeof(MovementGate).GetField("_fieldSceneGlobal", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, (nuint)_global);

        _engine = new SpatialAudioEngine(AppContext.BaseDirectory);
        _handler = FieldAudioHandler.Initialize(_engine);
        Assert.NotNull(_handler);
    }

    public void Dispose()
    {
        Logger.Settings.AudioNpcsEnabled = true;
        // No later test may find this field still bound.
        FieldPlayer.Sample(false);
        FieldReady.Initialize(0);
        typeof(MovementGate).GetField("_fieldSceneGlobal", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, (nuint)0);
        _engine.Dispose();
        foreach (nint block in _blocks) NativeMemory.Free((void*)block);
    }

    [Fact]
    public void NearestCandidatesGetVoicesAndKeepThemAcrossFrames()
    {
        // 22 talkable NPCs 1 to 22 units east, and one beyond the 40-unit range.
        var characters = Enumerable.Range(1, 22).Select(x => AddNpc(x)).ToList();
        AddNpc(41);

        Frame(true);
        var first = EntitySources();
        Assert.Equal(Enumerable.Range(1, 20).Select(x => (float)x), first.Select(s => s.X).Order());
        Assert.All(first, s => Assert.Equal(Logger.Settings.AudioNpcsVolume / 100f, s.Volume));
        Assert.Equal(20, first.Select(s => s.Voice).Distinct().Count());

        // The farthest NPC walks up to the player: it takes the voice the 20th lost, and the rest
        // keep their slot and voice id.
        Move(characters[21], 0.5f);
        Frame(true);
        var second = EntitySources();
        Assert.Equal(Enumerable.Range(1, 19).Select(x => (float)x).Prepend(0.5f), second.Select(s => s.X).Order());
        foreach (var kept in second.Where(s => s.X >= 1))
            Assert.Equal(first.Single(s => s.X == kept.X), kept);
        var newcomer = second.Single(s => s.X == 0.5f);
        Assert.Equal(first.Single(s => s.X == 20).Slot, newcomer.Slot);
        Assert.DoesNotContain(newcomer.Voice, first.Select(s => s.Voice));
    }

    [Fact]
    public void NothingIsSourcedForASwitchedOffCategoryOrWithoutControl()
    {
        AddNpc(3);
        Logger.Settings.AudioNpcsEnabled = false;
        Frame(true);
        Assert.Empty(EntitySources());

        Logger.Settings.AudioNpcsEnabled = true;
        Frame(false);
        Assert.Empty(EntitySources());

        Frame(true);
        Assert.Single(EntitySources());
    }

    [Fact]
    public void EngineGoesQuietWhenTheFeedStopsOrTheFieldLeaves()
    {
        AddNpc(3);
        Frame(true);
        _handler.OnFrame();
        Assert.True(Active());

        Thread.Sleep(300);
        _handler.OnFrame();
        Assert.False(Active());
        Assert.Empty(EntitySources());

        // Field updates resume: the engine comes back on.
        Frame(true);
        Assert.True(Active());
        Assert.Single(EntitySources());

        Marshal.WriteInt32(_fieldData, 0, 0);
        FieldReady.Sample();
        Frame(true);
        Assert.False(Active());
    }

    private void Frame(bool operated)
    {
        FieldPlayer.Sample(operated);
        typeof(FieldAudioHandler).GetMethod("OnFieldFrameGameThread", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(_handler, [operated]);
    }

    private bool Active() =>
        (bool)typeof(SpatialAudioEngine).GetField("_active", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_engine)!;

    /// <summary>The engine's active slots below the wall slots, read from its source table.</summary>
    private List<(int Slot, float X, float Volume, ulong Voice)> EntitySources()
    {
        var table = (Array)typeof(SpatialAudioEngine).GetField("_sources", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_engine)!;
        Type state = table.GetType().GetElementType()!;
        object? Field(object source, string name) => state.GetField(name)!.GetValue(source);
        var active = new List<(int, float, float, ulong)>();
        for (int slot = 0; slot < SpatialAudioEngine.SlotWallNorth; slot++)
        {
            object source = table.GetValue(slot)!;
            if (!(bool)Field(source, "Active")!) continue;
            Assert.Equal(SpatialAudioEngine.SoundPerson, (int)Field(source, "SoundId")!);
            active.Add((slot, (float)Field(source, "WorldX")!, (float)Field(source, "Volume")!, (ulong)Field(source, "VoiceId")!));
        }
        return active;
    }

    private nint Block(int size)
    {
        nint block = (nint)NativeMemory.AllocZeroed((nuint)size);
        _blocks.Add(block);
        return block;
    }

    /// <summary>A shown character at the position; its fade state 1 counts as visible.</summary>
    private nint Character(float x, float y, float z)
    {
        nint character = Block(0x700), fade = Block(0x40);
        Marshal.WriteByte(character, CharVisible, 1);
        Marshal.WriteIntPtr(character, CharFade, fade);
        Marshal.WriteInt32(fade, FadeState, 1);
        Move(character, x, y, z);
        return character;
    }

    private static void Move(nint character, float x, float y = 0, float z = 0)
    {
        float* position = (float*)(character + CharPos);
        position[0] = x;
        position[1] = y;
        position[2] = z;
    }

    /// <summary>Appends a valid NPC record whose row carries the talk icon, so it counts as interactive.</summary>
    private nint AddNpc(float x)
    {
        nint wrapper = Block(8), record = Block(0x40), row = Block(0x100), character = Character(x, 0, 0);
        Marshal.WriteIntPtr(wrapper, record);
        Marshal.WriteInt32(record, 0, 2);
        Marshal.WriteIntPtr(record, RecordRow, row);
        Marshal.WriteInt32(row, RowStaticIcon, 1);
        Marshal.WriteIntPtr(record, RecordChar, character);
        nint end = Marshal.ReadIntPtr(_fieldData, NpcSystem + VecEnd);
        Marshal.WriteIntPtr(end, wrapper);
        Marshal.WriteIntPtr(_fieldData, NpcSystem + VecEnd, end + 8);
        return character;
    }
}
