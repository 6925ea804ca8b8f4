/*
 * Keeps spatial audio in step with the field. It runs a callback on field frames through
 * MovementGate and silences the engine from OnFrame when the feed goes stale. Initialize needs
 * both an audio engine and the field-scene global, and returns null without either. The entity
 * lists and the sources object are reused on each field frame. Insert keeps the nearest candidates
 * sorted by distance, and ReadListenerYaw turns the camera yaw into a listener angle in [0, τ).
 */
using System;
using System.Collections.Generic;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed partial class FieldAudioHandler : IFrameHandler
{
    private const string Tag = "FieldAudio";

    private const int FieldDataOffset = 3368;
    private const int NpcSystemOffset = 4912;
    private const int VecBegin = 0x138;
    private const int VecEnd = 0x140;
    private const int RecordChar = 0x28;
    private const int RecordValidValue = 2;
    private const int CharPosX = 0x650;
    private const int CamControllerOffset = 640;
    private const int CamInnerOffset = 48;
    private const int CamYawOffset = 456;

    private const float MaxRange = 40f;

    private const int MaxEntities = 20;
    private const int SaneCountCap = 4096;

    private readonly SpatialAudioEngine _audio;
    private readonly nuint _fieldGlobal;
    private bool _loggedYaw;
    private nuint _fieldDataIdentity;

    /// <summary>
    /// The constructor is private, so Initialize, with its checks and callback registration, is the
    /// only way to create a handler.
    /// </summary>
    private FieldAudioHandler(SpatialAudioEngine audio, nuint fieldGlobal)
    {
        _audio = audio;
        _fieldGlobal = fieldGlobal;
    }

    public static FieldAudioHandler Initialize(SpatialAudioEngine audio)
    {
        if (audio == null)
        {
            Logger.Log(Tag, "unavailable: no spatial audio engine");
            return null;
        }

        nuint fieldGlobal = MovementGate.FieldSceneGlobal;
        if (fieldGlobal == 0)
        {
            Logger.Log(Tag, "unavailable: field-scene global not resolved (movement gate)");
            return null;
        }
        FieldAudioHandler handler = new(audio, fieldGlobal);
        // The second argument is the callback order, not a limit: MaxEntities (20) runs this after
        // the navigator's callback (10), so the beep it reads is this frame's.
        MovementGate.AddFieldFrameCallback(handler.OnFieldFrameGameThread, MaxEntities);
        Logger.Log(Tag, $"installed: fieldGlobal=0x{fieldGlobal:X16}");

        return handler;
    }

    public void OnFrame()
    {

        // A message is logged only when SilenceIfStale returns true.
        if (_audio.SilenceIfStale(250))
            Logger.Debug(Tag, "audio feed expired: field updates stopped");
    }

    private readonly List<FieldRumorNpcs.Npc> _rumorNpcs = [];
    private readonly List<FieldMapMarkers.Objective> _npcObjectives = [];
    private readonly List<FieldDestructibles.Destructible> _destructibles = [];
    private readonly List<FieldElevators.Elevator> _elevators = [];
    private readonly List<FieldLadders.Endpoint> _ladders = [];
    private readonly List<FieldDestructibles.Destructible> _doors = [];
    private readonly List<FieldTransitions.Transition> _transitions = [];
    private readonly List<FieldEntityAvailability.Entity> _treasures = [];
    private readonly List<FieldEntityAvailability.Entity> _enemies = [];
    private readonly SpatialAudioSources _sources = new();
    private readonly FieldUpdateTiming _timing = new("field audio");
    private int _map = -1;

    private unsafe float ReadListenerYaw(nuint fieldData)
    {
        // 640 + 48 = 688 from the field data, the same inner camera pointer FieldAnnouncements
        // reads. A null pointer gives yaw 0.
        nuint camController = (nuint)(*(nint*)((nint)fieldData + CamControllerOffset + CamInnerOffset));
        if (camController == 0)
            return 0f;

        float raw = *(float*)((nint)camController + CamYawOffset);
        if (!float.IsFinite(raw))
            return 0f;

        if (!_loggedYaw)
        {
            _loggedYaw = true;
            Logger.Debug(Tag, $"first camera yaw = {raw:F3} rad");
        }

        // The yaw is shifted by π and wrapped, and the add is needed because C# % keeps the
        // dividend's sign. For example, raw 3.0 gives 6.1416, while raw -5 gives -1.8584 and then
        // 4.4248.
        float o = (raw + MathF.PI) % MathF.Tau;
        if (o < 0f)
            o += MathF.Tau;
        return o;
    }

    /// <summary>
    /// Keeps buf sorted ascending by distance, holding at most buf.Length nearest candidates. For
    /// example, with capacity 3 holding 2, 5 and 9, inserting 4 shifts 5 into the last slot and
    /// gives 2, 4, 5, so 9 is dropped and count stays 3.
    /// </summary>
    private static void Insert(Span<SpatialAudioSources.Candidate> buf, ref int count, SpatialAudioSources.Candidate c)
    {
        int cap = buf.Length;
        // When the buffer is full, a candidate no nearer than the farthest kept one is dropped, so
        // on equal distances the earlier entry wins.
        if (count == cap && c.Distance >= buf[cap - 1].Distance)
            return;

        int i = count < cap ? count : cap - 1;
        while (i > 0 && buf[i - 1].Distance > c.Distance)
        {
            buf[i] = buf[i - 1];
            i--;
        }
        buf[i] = c;
        if (count < cap)
            count++;
    }
}
