/*
 * Holds the mod's user options and persists them as a JSON file in the mod directory. Load reads
 * the file or falls back to defaults, and in both cases records the path. Only an instance that
 * went through Load can be saved, because TrySave needs that path. TrySave serializes the whole
 * object under a lock into a uniquely named temporary file, then swaps it over the real file; Save
 * is the logging wrapper around it. GetAudioCategoryFor maps a spatial-audio sound id onto the
 * matching enabled flag and volume pair.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Settings persisted as indented JSON in EVROTEC.Config.json; property names are matched
/// case-insensitively on load, so hand-edited casing still binds.
/// </summary>
internal sealed class ModSettings
{
    /// <summary>
    /// Shared by Load and TrySave so the same casing and layout rules apply in both directions;
    /// each property's JSON key comes from its JsonPropertyName attribute.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Private field, so the serializer neither writes nor reads it; only Load sets it, and TrySave
    /// refuses to run while it is null or empty.
    /// </summary>
    private string? _loadedPath;

    /// <summary>
    /// Each initializer is the value used when its key is absent from the file, since
    /// deserialization only overwrites properties whose keys are present.
    /// </summary>
    [JsonPropertyName("debug")]
    public bool Debug { get; set; } = false;

    [JsonPropertyName("speechEngineId")]
    public ulong SpeechEngineId { get; set; } = 0;

    [JsonPropertyName("digivolutionMusic")]
    public int DigivolutionMusicId { get; set; } = -1;

    [JsonPropertyName("physicsRaycast")]
    public bool PhysicsRaycastEnabled { get; set; } = true;

    [JsonPropertyName("speechVoice")]
    public string SpeechVoice { get; set; } = "";

    /// <summary>
    /// Percent and volume values are not clamped here; whatever number the file holds is handed on
    /// unchanged, including through GetAudioCategoryFor.
    /// </summary>
    [JsonPropertyName("speechRatePercent")]
    public int SpeechRatePercent { get; set; } = 50;

    [JsonPropertyName("speechVolumePercent")]
    public int SpeechVolumePercent { get; set; } = 100;

    [JsonPropertyName("speakOnlyWhenFocused")]
    public bool SpeakOnlyWhenFocused { get; set; } = true;

    [JsonPropertyName("audioNpcsEnabled")]
    public bool AudioNpcsEnabled { get; set; } = true;

    [JsonPropertyName("audioNpcsVolume")]
    public int AudioNpcsVolume { get; set; } = 10;

    [JsonPropertyName("audioItemsEnabled")]
    public bool AudioItemsEnabled { get; set; } = true;

    [JsonPropertyName("audioItemsVolume")]
    public int AudioItemsVolume { get; set; } = 10;

    [JsonPropertyName("audioWallSonarEnabled")]
    public bool AudioWallSonarEnabled { get; set; } = true;

    [JsonPropertyName("audioWallSonarVolume")]
    public int AudioWallSonarVolume { get; set; } = 10;

    [JsonPropertyName("audioPathfinderBeepEnabled")]
    public bool AudioPathfinderBeepEnabled { get; set; } = true;

    [JsonPropertyName("audioPathfinderBeepVolume")]
    public int AudioPathfinderBeepVolume { get; set; } = 45;

    [JsonPropertyName("audioMainQuestEnabled")]
    public bool AudioMainQuestEnabled { get; set; } = true;

    [JsonPropertyName("audioMainQuestVolume")]
    public int AudioMainQuestVolume { get; set; } = 10;

    [JsonPropertyName("audioDestructiblesEnabled")]
    public bool AudioDestructiblesEnabled { get; set; } = true;

    [JsonPropertyName("audioDestructiblesVolume")]
    public int AudioDestructiblesVolume { get; set; } = 45;

    [JsonPropertyName("audioEnemyDigimonEnabled")]
    public bool AudioEnemyDigimonEnabled { get; set; } = true;

    [JsonPropertyName("audioEnemyDigimonVolume")]
    public int AudioEnemyDigimonVolume { get; set; } = 15;

    [JsonPropertyName("audioElevatorsEnabled")]
    public bool AudioElevatorsEnabled { get; set; } = true;

    [JsonPropertyName("audioElevatorsVolume")]
    public int AudioElevatorsVolume { get; set; } = 10;

    [JsonPropertyName("audioLaddersEnabled")]
    public bool AudioLaddersEnabled { get; set; } = true;

    [JsonPropertyName("audioLaddersVolume")]
    public int AudioLaddersVolume { get; set; } = 10;

    [JsonPropertyName("audioTransitionsEnabled")]
    public bool AudioTransitionsEnabled { get; set; } = true;

    [JsonPropertyName("audioTransitionsVolume")]
    public int AudioTransitionsVolume { get; set; } = 10;

    [JsonPropertyName("audioDoorsEnabled")]
    public bool AudioDoorsEnabled { get; set; } = true;

    [JsonPropertyName("audioDoorsVolume")]
    public int AudioDoorsVolume { get; set; } = 10;

    [JsonPropertyName("voicedSubtitleSpeech")]
    public bool VoicedSubtitleSpeech { get; set; } = true;

    // stays within bounds for unknown future entries
    public (bool enabled, int volume) GetAudioCategoryFor(int soundId)
    {
        // Each sound id selects one enabled and volume pair. The four wall directions share the
        // wall sonar pair, so disabling wall sonar silences all four, and any id not listed yields
        // (false, 0).
        return soundId switch
        {
            SpatialAudioEngine.SoundPerson => (AudioNpcsEnabled, AudioNpcsVolume),
            SpatialAudioEngine.SoundItem => (AudioItemsEnabled, AudioItemsVolume),
            SpatialAudioEngine.SoundWallNorth
                or SpatialAudioEngine.SoundWallEast
                or SpatialAudioEngine.SoundWallSouth
                or SpatialAudioEngine.SoundWallWest
                => (AudioWallSonarEnabled, AudioWallSonarVolume),
            SpatialAudioEngine.SoundBeep => (AudioPathfinderBeepEnabled, AudioPathfinderBeepVolume),
            SpatialAudioEngine.SoundMainQuest => (AudioMainQuestEnabled, AudioMainQuestVolume),
            SpatialAudioEngine.SoundDestructible => (AudioDestructiblesEnabled, AudioDestructiblesVolume),
            SpatialAudioEngine.SoundEnemyDigimon => (AudioEnemyDigimonEnabled, AudioEnemyDigimonVolume),
            SpatialAudioEngine.SoundElevator => (AudioElevatorsEnabled, AudioElevatorsVolume),
            SpatialAudioEngine.SoundLadder => (AudioLaddersEnabled, AudioLaddersVolume),
            SpatialAudioEngine.SoundTransition => (AudioTransitionsEnabled, AudioTransitionsVolume),
            SpatialAudioEngine.SoundDoor => (AudioDoorsEnabled, AudioDoorsVolume),
            _ => (false, 0)
        };
    }

    [JsonPropertyName("blackGatomonFleeDisabled")]
    public bool BlackGatomonFleeDisabled { get; set; } = false;

    [JsonPropertyName("persistentSprint")]
    public bool PersistentSprint { get; set; } = false;

    /// <summary>
    /// Per-instance lock that serializes TrySave calls, so two saves on the same settings object
    /// cannot race on the final replace or move.
    /// </summary>
    private readonly object _saveLock = new();

    public void Save()
    {
        // For callers that do not need the reason; failures are logged and otherwise ignored.
        if (!TrySave(out var error))
            Logger.Log("Settings", "Save failed: " + error);
    }

    public bool TrySave(out string error)
    {
        lock (_saveLock)
        {
            // The out parameter must be assigned on every path; an empty string goes with a true
            // result.
            error = "";
            if (string.IsNullOrEmpty(_loadedPath))
            {
                error = "Settings have no loaded file path";
                return false;
            }

            // The Guid in N format adds 32 hex digits, giving a name of the form
            // EVROTEC.Config.json.<32 hex digits>.tmp beside the target, and CreateNew throws
            // rather than reuse an existing file.
            string temporary = _loadedPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string json = JsonSerializer.Serialize(this, s_json);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    stream.Write(bytes);
                    // Flush(true) pushes the bytes through to disk before the swap below is
                    // attempted.
                    stream.Flush(true);
                }

                // File.Replace requires the destination to exist, so a first save with no file
                // present moves the temporary into place instead.
                if (File.Exists(_loadedPath))
                    File.Replace(temporary, _loadedPath, null);
                else
                    File.Move(temporary, _loadedPath);
                return true;
            }
            catch (Exception ex)
            {
                // A serialization or write failure happens before the swap, so the previous file
                // stays as it was and only the exception message is reported.
                error = ex.Message;
                return false;
            }
            finally
            {
                // After a successful replace or move the temporary no longer exists, and
                // File.Delete on a missing file does not throw; after a failure this removes the
                // leftover.
                try { File.Delete(temporary); }
                catch (Exception ex) { Logger.Log("Settings", "Temporary cleanup failed: " + ex.Message); }
            }
        }
    }

    public static ModSettings Load(string modDirectory)
    {
        string path = Path.Combine(modDirectory, "EVROTEC.Config.json");
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<ModSettings>(json, s_json);
                // Deserialize returns null when the file holds the JSON literal null; that case
                // falls through to defaults, just like a missing file.
                if (loaded != null)
                {
                    loaded._loadedPath = path;
                    return loaded;
                }
            }
        }
        catch (Exception ex) { Logger.Log("Settings", "Load failed: " + ex.Message); }

        // Defaults also get the path, so Save works after a failed or missing load and will then
        // overwrite the file at that location.
        var defaults = new ModSettings { _loadedPath = path };
        try
        {
            // Defaults are written only when no file exists, so an unparsable file is kept; write
            // errors are ignored and the in-memory defaults are still returned.
            if (!File.Exists(path))
                File.WriteAllText(path, JsonSerializer.Serialize(defaults, s_json));
        }
        catch { }
        return defaults;
    }
}
