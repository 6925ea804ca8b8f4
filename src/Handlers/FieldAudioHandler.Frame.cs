using System;
using EVROTEC.Accessibility.Core;
using Candidate = EVROTEC.Accessibility.Core.SpatialAudioSources.Candidate;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// The field-frame half: each frame of a ready field it places the listener on the player, keeps the
/// nearest audible candidates in range on the entity voices, and adds the wall sonar and the path
/// beep, all as one engine frame.
/// </summary>
internal sealed partial class FieldAudioHandler
{
    private float _listenerX;
    private float _listenerY;
    private float _listenerZ;

    private unsafe void OnFieldFrameGameThread(bool operated)
    {
        _timing.Begin();
        try
        {
            nuint scene = *(nuint*)_fieldGlobal;
            nuint fieldData = scene == 0 ? 0 : *(nuint*)((nint)scene + FieldDataOffset);
            if (!FieldReady.IsReady || fieldData == 0)
            {
                // The field has gone: its entity pointers die with it, so the voices and the
                // bookkeeping are dropped at once rather than left to the stale check.
                if (_fieldDataIdentity != 0)
                {
                    _fieldDataIdentity = 0;
                    _sources.Clear();
                    WallSonar.Clear();
                    _audio.SetActive(false);
                    Logger.Debug(Tag, "field left: spatial audio off");
                }
                return;
            }

            if (fieldData != _fieldDataIdentity || CurrentMap.Id != _map)
            {
                // A new field or map reuses no entity, so no voice carries over.
                _fieldDataIdentity = fieldData;
                _map = CurrentMap.Id;
                _sources.Clear();
                WallSonar.Clear();
                Logger.Debug(Tag, $"field entered: fieldData=0x{fieldData:X}, map={_map}");
            }
            // Called every frame: the stale check may have silenced the engine while the field
            // updates stopped, and this turns it back on once they resume.
            _audio.SetActive(true);

            // Spatial output is gated on the player being operated (see MovementGate). Without
            // control the player character is not sampled either, so an empty frame fades every
            // voice out while the feed itself stays fresh.
            nuint player = MovementGate.PlayerCharacter;
            _audio.BeginFrame();
            if (operated && player != 0)
                SubmitSources(fieldData, player);
            _audio.EndFrame();
        }
        finally
        {
            _timing.End();
        }
    }

    private unsafe void SubmitSources(nuint fieldData, nuint player)
    {
        float* position = (float*)((nint)player + CharPosX);
        _listenerX = position[0];
        _listenerY = position[1];
        _listenerZ = position[2];
        if (!float.IsFinite(_listenerX) || !float.IsFinite(_listenerY) || !float.IsFinite(_listenerZ))
        {
            Logger.Debug(Tag, "player position not finite: nothing sourced");
            return;
        }
        float yaw = ReadListenerYaw(fieldData);
        _audio.UpdateListener(_listenerX, _listenerY, _listenerZ, yaw);

        ModSettings settings = Logger.Settings;
        Span<Candidate> nearest = stackalloc Candidate[MaxEntities];
        int count = 0;
        GatherCandidates(fieldData, settings, nearest, ref count);
        _timing.Mark("candidates");

        Span<(int Slot, ulong VoiceId)> assigned = stackalloc (int, ulong)[MaxEntities];
        _sources.Assign(nearest[..count], assigned);
        for (int i = 0; i < count; i++)
        {
            Candidate c = nearest[i];
            Submit(assigned[i].Slot, new SpatialAudioEngine.SourceUpdate(c.Sound, c.X, c.Y, c.Z,
                Volume(settings, c.Sound), VoiceId: assigned[i].VoiceId));
        }

        if (WallSonar.IsAvailable && settings.GetAudioCategoryFor(SpatialAudioEngine.SoundWallNorth).enabled)
        {
            WallSonar.Scan(_listenerX, _listenerY, _listenerZ, yaw);
            // Bins run North, East, South, West, the same order as the wall slots and sounds.
            for (int i = 0; i < 4; i++)
            {
                WallSonar.Wall wall = WallSonar.Get(i);
                int sound = SpatialAudioEngine.SoundWallNorth + i;
                if (wall.Active)
                    Submit(SpatialAudioEngine.SlotWallNorth + i, new SpatialAudioEngine.SourceUpdate(sound,
                        wall.X, _listenerY, wall.Z, wall.Volume * Volume(settings, sound)));
            }
            _timing.Mark("walls");
        }

        if (FieldNavigator.Instance is { } navigator
            && navigator.TryGetBeep(out SpatialAudioEngine.SourceUpdate beep, out float interval)
            && settings.GetAudioCategoryFor(beep.SoundId).enabled)
        {
            Submit(SpatialAudioEngine.SlotBeep, beep with
            {
                Volume = beep.Volume * Volume(settings, beep.SoundId),
                IntervalSeconds = interval
            });
        }
    }

    private void Submit(int slot, SpatialAudioEngine.SourceUpdate update)
    {
        _audio.SetSource(slot, update.SoundId, update.X, update.Y, update.Z, update.Volume, update.VoiceId);
        _audio.SetSourceInterval(slot, update.IntervalSeconds);
    }

    /// <summary>The category's volume setting, 1 to 100, as an engine gain.</summary>
    private static float Volume(ModSettings settings, int sound) =>
        settings.GetAudioCategoryFor(sound).volume / 100f;

    /// <summary>
    /// Reads each switched-on category and keeps the nearest candidates within MaxRange. A
    /// switched-off category is not read at all, so it takes none of the voices.
    /// </summary>
    private void GatherCandidates(nuint fieldData, ModSettings settings, Span<Candidate> nearest, ref int count)
    {
        bool On(int sound) => settings.GetAudioCategoryFor(sound).enabled;

        // The objectives are read even with the quest cue off, since they also decide which
        // non-interactive NPCs count as people.
        _npcObjectives.Clear();
        FieldMapMarkers.ReadObjectives(_npcObjectives);
        if (On(SpatialAudioEngine.SoundMainQuest))
            foreach (var objective in _npcObjectives)
                Consider(nearest, ref count, objective.Character, objective.X, objective.Y, objective.Z,
                    SpatialAudioEngine.SoundMainQuest);

        if (On(SpatialAudioEngine.SoundPerson))
        {
            ConsiderNpcs(fieldData, nearest, ref count);
            _rumorNpcs.Clear();
            FieldRumorNpcs.Read(fieldData, _rumorNpcs);
            foreach (var npc in _rumorNpcs)
                Consider(nearest, ref count, npc.Character, npc.X, npc.Y, npc.Z, SpatialAudioEngine.SoundPerson);
        }

        if (On(SpatialAudioEngine.SoundDestructible))
        {
            _destructibles.Clear();
            FieldDestructibles.Read(fieldData, _destructibles);
            foreach (var d in _destructibles)
            {
                // A door must not also sound as a destructible; the door cue owns it.
                if (FieldDoors.IsDoor(d)) continue;
                Consider(nearest, ref count, d.Character, d.X, d.Y, d.Z, SpatialAudioEngine.SoundDestructible);
            }
        }

        if (On(SpatialAudioEngine.SoundDoor))
        {
            _doors.Clear();
            FieldDestructibles.ReadExaminable(fieldData, _doors);
            foreach (var d in _doors)
                if (FieldDoors.IsDoor(d))
                    Consider(nearest, ref count, d.Character, d.X, d.Y, d.Z, SpatialAudioEngine.SoundDoor);
        }

        if (On(SpatialAudioEngine.SoundElevator))
        {
            _elevators.Clear();
            FieldElevators.Read(fieldData, _elevators);
            foreach (var e in _elevators)
                Consider(nearest, ref count, e.Character, e.X, e.Y, e.Z, SpatialAudioEngine.SoundElevator);
        }

        if (On(SpatialAudioEngine.SoundLadder))
        {
            _ladders.Clear();
            FieldLadders.Read(fieldData, _listenerY, _ladders);
            foreach (var ladder in _ladders)
                Consider(nearest, ref count, ladder.Source, ladder.Position.X, ladder.Position.Y, ladder.Position.Z,
                    SpatialAudioEngine.SoundLadder);
        }

        if (On(SpatialAudioEngine.SoundTransition))
        {
            _transitions.Clear();
            FieldTransitions.Read(fieldData, _transitions);
            foreach (var t in _transitions)
                Consider(nearest, ref count, t.Body, t.X, t.Y, t.Z, SpatialAudioEngine.SoundTransition);
        }

        if (On(SpatialAudioEngine.SoundItem))
        {
            _treasures.Clear();
            FieldEntityAvailability.ReadTreasures(fieldData, _treasures);
            foreach (var treasure in _treasures)
                Consider(nearest, ref count, treasure.Character, treasure.X, treasure.Y, treasure.Z,
                    SpatialAudioEngine.SoundItem);
        }

        if (On(SpatialAudioEngine.SoundEnemyDigimon))
        {
            _enemies.Clear();
            FieldEntityAvailability.ReadEnemies(fieldData, _enemies);
            foreach (var enemy in _enemies)
                Consider(nearest, ref count, enemy.Character, enemy.X, enemy.Y, enemy.Z,
                    SpatialAudioEngine.SoundEnemyDigimon);
        }
    }

    /// <summary>
    /// The field's own NPC system: valid records whose character is shown and either interactive or
    /// an objective, the same people the navigation list names.
    /// </summary>
    private unsafe void ConsiderNpcs(nuint fieldData, Span<Candidate> nearest, ref int count)
    {
        nint system = (nint)fieldData + NpcSystemOffset;
        nuint begin = *(nuint*)(system + VecBegin);
        nuint end = *(nuint*)(system + VecEnd);
        if (begin == 0 || end <= begin) return;
        long records = (long)((ulong)(end - begin) / (ulong)sizeof(nuint));
        // More records than the cap is taken as a misread vector and skipped for this frame.
        if (records > SaneCountCap) return;
        for (long i = 0; i < records; i++)
        {
            nuint wrapper = *(nuint*)(begin + (nuint)(i * sizeof(nuint)));
            if (wrapper == 0) continue;
            nuint record = *(nuint*)wrapper;
            if (record == 0 || *(int*)record != RecordValidValue) continue;
            nuint character = *(nuint*)(record + RecordChar);
            if (character == 0 || !FieldIcons.IncludeNpc(record, character, _npcObjectives)) continue;
            float* position = (float*)(character + CharPosX);
            Consider(nearest, ref count, character, position[0], position[1], position[2],
                SpatialAudioEngine.SoundPerson);
        }
    }

    /// <summary>
    /// Offers one candidate to the nearest list. Distance is measured in three dimensions from the
    /// listener; a candidate beyond MaxRange, or with a position that is not finite, is dropped.
    /// </summary>
    private void Consider(Span<Candidate> nearest, ref int count, nuint entity, float x, float y, float z, int sound)
    {
        float dx = x - _listenerX, dy = y - _listenerY, dz = z - _listenerZ;
        float distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (!float.IsFinite(distance) || distance > MaxRange) return;
        Insert(nearest, ref count, new Candidate(entity, x, y, z, distance, sound));
    }
}
