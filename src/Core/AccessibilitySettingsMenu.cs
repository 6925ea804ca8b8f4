/*
 * Builds and drives a paged accessibility settings menu over a shared ModSettings and a speech
 * backend. Open selects a page and Rebuild regenerates the Row list from current settings and
 * backend state, so rows always reflect the latest values after any change. Enter and Back move
 * between the root page and its subpages, and SetValue checks an edit against the row's range,
 * writes it to settings, pushes speech parameters, rebuilds, then saves. Engine and voice changes
 * are tried on the backend first and rolled back if it rejects them. PrismSpeech adapts the global
 * SpeechManager to ISpeech, yielding empty or zero values when no manager exists.
 */
using System.Globalization;
using System.Linq;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Takes the settings object it mutates in place and the speech interface it queries and drives;
/// neither is copied.
/// </summary>
internal sealed class AccessibilitySettingsMenu(ModSettings settings, AccessibilitySettingsMenu.ISpeech speech)
{
    /// <summary>
    /// Single-bit masks tested against speech.Features in Rebuild; a row for voice, rate or volume
    /// appears only when its bit is set.
    /// </summary>
    private const ulong VoicesFeature = 2097152UL;
    private const ulong RateFeature = 4096UL;
    private const ulong VolumeFeature = 1024UL;

    /// <summary>
    /// Cached engine list, refreshed only by Open(Speech) or by Reset while on the speech page, and
    /// pruned when a switch fails. The engine row's value is an index into this list.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(ulong Id, string DisplayName)> _engines = System.Array.Empty<(ulong Id, string DisplayName)>();
    /// <summary>
    /// Reloaded on every Rebuild of the speech page, so the voice row's index and the list SetValue
    /// indexes into come from the same snapshot.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _voices = System.Array.Empty<string>();
    /// <summary>
    /// Replaced as a whole on each Rebuild and never edited in place.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Row> _rows = System.Array.Empty<Row>();

    public AccessibilitySettingsMenu.Page CurrentPage { get; private set; }
    public string Caption => PageCaption(CurrentPage);
    public System.Collections.Generic.IReadOnlyList<Row> Rows => _rows;

    /// <summary>
    /// Resets state for the chosen page; engines are re-enumerated only when entering Speech, and
    /// other pages reuse nothing from the previous page.
    /// </summary>
    public void Open(Page page = Page.Root)
    {
        CurrentPage = page;
        if (page == Page.Speech) _engines = speech.Engines().ToArray();
        Rebuild();
    }

    /// <summary>
    /// Returns false for an unknown id or any row without a Destination, which is every non-submenu
    /// row.
    /// </summary>
    public bool Enter(string rowId)
    {
        var destination = _rows.FirstOrDefault(r => r.Id == rowId)?.Destination;
        if (destination is not { } page) return false;
        Open(page);
        return true;
    }

    /// <summary>
    /// Returns the name of the page just left, such as "Speech", so the caller can refocus that
    /// submenu row on the root; at the root it returns null and does nothing.
    /// </summary>
    public string? Back()
    {
        if (CurrentPage == Page.Root) return null;
        var previous = CurrentPage.ToString();
        Open(Page.Root);
        return previous;
    }

    /// <summary>
    /// Returns false with an empty error when the edit is rejected, including a value equal to the
    /// current one. Returns true even when saving fails, with error set, because the change is
    /// already applied.
    /// </summary>
    public bool SetValue(string rowId, int value, out string error)
    {
        error = "";
        var row = _rows.FirstOrDefault(r => r.Id == rowId);
        if (row is null || row.Type == Kind.Submenu || value == row.Value || value < row.Minimum || value > row.Maximum) return false;
        if (rowId == "engine")
        {
            if (value >= _engines.Count) return false;
            var engine = _engines[value].Id;
            // The voice is cleared before switching so the new engine does not try to apply the
            // old engine's voice name; the finally block restores it if the switch fails or
            // throws.
            string restore = settings.SpeechVoice;
            settings.SpeechVoice = "";
            bool switched = false;
            try { switched = speech.Switch(engine); } finally { if (!switched) settings.SpeechVoice = restore; }
            if (!switched)
            {
                // Drops the failed engine from the cached list so it is not offered again. For
                // example, with engines [A, B, C] and B failing, the list becomes [A, C] and the
                // rows are rebuilt around the engine still active.
                _engines = _engines.Where(candidate => candidate.Id != engine).ToArray();
                Rebuild();
                error = ModText.Get("AccessEngineUnavailable");
                return false;
            }
            settings.SpeechEngineId = engine;
        }
        else if (rowId == "voice")
        {
            if (value >= _voices.Count) return false;
            string restore = settings.SpeechVoice;
            // Applies the new voice, then reads it back from the backend; any mismatch means it
            // was not accepted, so the old voice is restored and reapplied.
            settings.SpeechVoice = _voices[value];
            speech.ApplyParameters();
            if (speech.Voice != settings.SpeechVoice)
            {
                settings.SpeechVoice = restore;
                speech.ApplyParameters();
                error = ModText.Get("AccessVoiceUnavailable");
                return false;
            }
        }
        else if (rowId == "rate") { settings.SpeechRatePercent = value; speech.ApplyParameters(); }
        else if (rowId == "volume") { settings.SpeechVolumePercent = value; speech.ApplyParameters(); }
        else if (rowId == "focus") settings.SpeakOnlyWhenFocused = value != 0;
        else if (rowId == "subtitles") settings.VoicedSubtitleSpeech = value != 0;
        else if (rowId == "flee") settings.BlackGatomonFleeDisabled = value != 0;
        else if (rowId == "sprint") settings.PersistentSprint = value != 0;
        else
        {
            // Audio rows use the setting's id for its toggle and id plus ".volume" for its volume,
            // so "doors.volume" reaches the doors entry and calls SetVolume.
            var audio = Audio.FirstOrDefault(a => rowId == a.Id || rowId == a.Id + ".volume");
            if (audio is null) return false;
            if (rowId == audio.Id) audio.Enable(settings, value != 0);
            else audio.SetVolume(settings, value);
        }
        // Rebuilds before saving so the rows show the new value even if the save fails.
        Rebuild();
        if (!settings.TrySave(out var saveError)) { Logger.Log("AccessibilitySettings", "Save failed: " + saveError); error = ModText.Get("AccessSaveFailed"); }
        return true;
    }

    /// <summary>
    /// Gives the row's position on the current page, or -1 when it is absent, for example a volume
    /// row hidden because its sound is disabled.
    /// </summary>
    public int IndexOf(string rowId) => _rows.Select((row, index) => (row, index)).Where(pair => pair.row.Id == rowId).Select(pair => pair.index).DefaultIfEmpty(-1).First();

    /// <summary>
    /// Switches to backend id 0 before touching anything else; if that fails, no setting is reset.
    /// On success the voice stays empty, and the other fields are copied from a freshly constructed
    /// ModSettings.
    /// </summary>
    public bool Reset(out string error)
    {
        error = "";
        var defaults = new ModSettings();
        string restore = settings.SpeechVoice;
        settings.SpeechVoice = "";
        bool switched = false;
        try { switched = speech.Switch(0U); } finally { if (!switched) settings.SpeechVoice = restore; }
        if (!switched) { error = ModText.Get("AccessEngineUnavailable"); return false; }
        settings.SpeechEngineId = defaults.SpeechEngineId;
        settings.SpeechRatePercent = defaults.SpeechRatePercent;
        settings.SpeechVolumePercent = defaults.SpeechVolumePercent;
        settings.SpeakOnlyWhenFocused = defaults.SpeakOnlyWhenFocused;
        settings.VoicedSubtitleSpeech = defaults.VoicedSubtitleSpeech;
        settings.BlackGatomonFleeDisabled = defaults.BlackGatomonFleeDisabled;
        settings.PersistentSprint = defaults.PersistentSprint;
        // Each audio toggle and volume is reset through the same accessors the menu uses.
        foreach (var audio in Audio) { audio.Enable(settings, audio.Enabled(defaults)); audio.SetVolume(settings, audio.Volume(defaults)); }
        speech.ApplyParameters();
        // Re-enumerates engines because the switch may have changed what the backend offers.
        if (CurrentPage == Page.Speech) _engines = speech.Engines().ToArray();
        Rebuild();
        if (!settings.TrySave(out var saveError)) { Logger.Log("AccessibilitySettings", "Reset save failed: " + saveError); error = ModText.Get("AccessSaveFailed"); }
        return true;
    }

    /// <summary>
    /// The engine and voice rows are left out when the backend's current engine or voice is not
    /// found in its list, so the page never shows an index of -1.
    /// </summary>
    private void Rebuild()
    {
        var rows = new System.Collections.Generic.List<Row>();
        if (CurrentPage == Page.Root)
            foreach (var page in new[] { Page.Speech, Page.Audio, Page.Gameplay })
                rows.Add(new Row(page.ToString(), PageCaption(page), Kind.Submenu, 0, 0, 0, "", page));
        else if (CurrentPage == Page.Speech)
        {
            // Uses the FirstOrDefault overload with an explicit default, so a missing match yields
            // -1 instead of index 0.
            int engineSelection = Enumerable.Range(0, _engines.Count).FirstOrDefault(i => _engines[i].Id == speech.Engine, -1);
            if (engineSelection >= 0) rows.Add(new("engine", ModText.Get("AccessEngine"), Kind.Choice, engineSelection, 0, _engines.Count - 1, _engines[engineSelection].DisplayName));
            if ((speech.Features & VoicesFeature) != 0)
            {
                _voices = speech.Voices().ToArray();
                int selected = Enumerable.Range(0, _voices.Count).FirstOrDefault(i => _voices[i] == speech.Voice, -1);
                if (selected >= 0) rows.Add(new("voice", ModText.Get("AccessVoice"), Kind.Choice, selected, 0, _voices.Count - 1, _voices[selected]));
            }
            if ((speech.Features & RateFeature) != 0) rows.Add(Number("rate", ModText.Get("AccessRate"), settings.SpeechRatePercent));
            if ((speech.Features & VolumeFeature) != 0) rows.Add(Number("volume", ModText.Get("AccessVolume"), settings.SpeechVolumePercent));
            rows.Add(Toggle("focus", ModText.Get("AccessFocus"), settings.SpeakOnlyWhenFocused));
            rows.Add(Toggle("subtitles", ModText.Get("AccessSubtitles"), settings.VoicedSubtitleSpeech));
        }
        else if (CurrentPage == Page.Audio)
            foreach (var audio in Audio)
            {
                string caption = ModText.Get(audio.CaptionKey);
                rows.Add(Toggle(audio.Id, caption, audio.Enabled(settings)));
                // The volume row is present only while its toggle is on, so disabling a sound
                // shifts the positions of every later row.
                if (audio.Enabled(settings)) rows.Add(Number(audio.Id + ".volume", ModText.Format("AccessNamedVolume", caption), audio.Volume(settings)));
            }
        else { rows.Add(Toggle("flee", ModText.Get("AccessFlee"), settings.BlackGatomonFleeDisabled)); rows.Add(Toggle("sprint", ModText.Get("AccessSprint"), settings.PersistentSprint)); }
        _rows = rows;
    }

    /// <summary>
    /// Any page without its own caption, including Root, uses the title caption.
    /// </summary>
    private static string PageCaption(Page page) => ModText.Get(page switch { Page.Speech => "AccessSpeech", Page.Audio => "AccessAudio", Page.Gameplay => "AccessGameplay", _ => "AccessTitle" });
    /// <summary>
    /// Clamps to 1 to 100 for both the value and the display text, so a stored 0 shows as 1;
    /// SetValue then compares edits against the clamped value.
    /// </summary>
    private static Row Number(string id, string caption, int value) => new(id, caption, Kind.Number, System.Math.Clamp(value, 1, 100), 1, 100, System.Math.Clamp(value, 1, 100).ToString(CultureInfo.CurrentCulture));
    /// <summary>
    /// Toggles use 0 for off and 1 for on, with no display text.
    /// </summary>
    private static Row Toggle(string id, string caption, bool value) => new(id, caption, Kind.Toggle, value ? 1 : 0, 0, 1, "");

    /// <summary>
    /// Table order sets the order of rows on the Audio page and the order Reset walks through. Each
    /// entry pairs an id and caption key with getters and setters for one enabled flag and one
    /// volume.
    /// </summary>
    private static readonly AudioSetting[] Audio =
    [
        new("npcs", "AccessNpcs", settings => settings.AudioNpcsEnabled, (settings, enabled) => settings.AudioNpcsEnabled = enabled, settings => settings.AudioNpcsVolume, (settings, volume) => settings.AudioNpcsVolume = volume),
        new("items", "AccessItems", settings => settings.AudioItemsEnabled, (settings, enabled) => settings.AudioItemsEnabled = enabled, settings => settings.AudioItemsVolume, (settings, volume) => settings.AudioItemsVolume = volume),
        new("wall", "AccessWall", settings => settings.AudioWallSonarEnabled, (settings, enabled) => settings.AudioWallSonarEnabled = enabled, settings => settings.AudioWallSonarVolume, (settings, volume) => settings.AudioWallSonarVolume = volume),
        new("path", "AccessPath", settings => settings.AudioPathfinderBeepEnabled, (settings, enabled) => settings.AudioPathfinderBeepEnabled = enabled, settings => settings.AudioPathfinderBeepVolume, (settings, volume) => settings.AudioPathfinderBeepVolume = volume),
        new("quest", "AccessQuest", settings => settings.AudioMainQuestEnabled, (settings, enabled) => settings.AudioMainQuestEnabled = enabled, settings => settings.AudioMainQuestVolume, (settings, volume) => settings.AudioMainQuestVolume = volume),
        new("destructibles", "AccessDestructibles", settings => settings.AudioDestructiblesEnabled, (settings, enabled) => settings.AudioDestructiblesEnabled = enabled, settings => settings.AudioDestructiblesVolume, (settings, volume) => settings.AudioDestructiblesVolume = volume),
        new("enemies", "AccessEnemies", settings => settings.AudioEnemyDigimonEnabled, (settings, enabled) => settings.AudioEnemyDigimonEnabled = enabled, settings => settings.AudioEnemyDigimonVolume, (settings, volume) => settings.AudioEnemyDigimonVolume = volume),
        new("elevators", "AccessElevators", settings => settings.AudioElevatorsEnabled, (settings, enabled) => settings.AudioElevatorsEnabled = enabled, settings => settings.AudioElevatorsVolume, (settings, volume) => settings.AudioElevatorsVolume = volume),
        new("ladders", "AccessLadders", settings => settings.AudioLaddersEnabled, (settings, enabled) => settings.AudioLaddersEnabled = enabled, settings => settings.AudioLaddersVolume, (settings, volume) => settings.AudioLaddersVolume = volume),
        new("transitions", "AccessTransitions", settings => settings.AudioTransitionsEnabled, (settings, enabled) => settings.AudioTransitionsEnabled = enabled, settings => settings.AudioTransitionsVolume, (settings, volume) => settings.AudioTransitionsVolume = volume),
        new("doors", "AccessDoors", settings => settings.AudioDoorsEnabled, (settings, enabled) => settings.AudioDoorsEnabled = enabled, settings => settings.AudioDoorsVolume, (settings, volume) => settings.AudioDoorsVolume = volume),
    ];

    /// <summary>
    /// Minimum and Maximum bound what SetValue accepts; Destination is set only on submenu rows.
    /// </summary>
    internal sealed record Row(string Id, string Caption, Kind Type, int Value, int Minimum, int Maximum, string DisplayValue, Page? Destination = null);

    internal sealed class PrismSpeech : ISpeech
    {
        /// <summary>
        /// Read fresh on each access, so a manager created or replaced later is picked up without
        /// rebuilding this adapter.
        /// </summary>
        private static SpeechManager? Current => SpeechManager.Instance;
        public ulong Engine => Current?.CurrentBackendId ?? 0;
        public ulong Features => Current?.CurrentBackendFeatures ?? 0;
        public string Voice => Current?.GetCurrentVoiceName() ?? "";
        public System.Collections.Generic.IReadOnlyList<(ulong Id, string DisplayName)> Engines() => Current?.EnumerateBackends() ?? System.Array.Empty<(ulong Id, string DisplayName)>();
        public System.Collections.Generic.IReadOnlyList<string> Voices() => Current?.EnumerateVoices() ?? System.Array.Empty<string>();
        /// <summary>
        /// A missing manager counts as a failed switch, which drives the rollback in SetValue and
        /// Reset.
        /// </summary>
        public bool Switch(ulong id) => Current?.SwitchBackend(id) ?? false;
        public void ApplyParameters() => Current?.ApplyVoiceAndParamsFromSettings();
    }

    /// <summary>
    /// Holds accessors instead of field names so one loop can read, write and reset every audio
    /// category.
    /// </summary>
    private sealed record AudioSetting(string Id, string CaptionKey, System.Func<ModSettings, bool> Enabled, System.Action<ModSettings, bool> Enable, System.Func<ModSettings, int> Volume, System.Action<ModSettings, int> SetVolume);

    /// <summary>
    /// Backend operations the menu depends on; Switch reports success so callers can roll back, and
    /// Voice is read back to confirm a voice change.
    /// </summary>
    internal interface ISpeech
    {
        ulong Engine { get; }
        ulong Features { get; }
        string Voice { get; }
        System.Collections.Generic.IReadOnlyList<(ulong Id, string DisplayName)> Engines();
        System.Collections.Generic.IReadOnlyList<string> Voices();
        bool Switch(ulong id);
        void ApplyParameters();
    }

    /// <summary>
    /// Tells the UI how to present and edit a row.
    /// </summary>
    internal enum Kind
    {
        Submenu,
        Number,
        Toggle,
        Choice,
        Info,
    }

    /// <summary>
    /// Root lists the other pages as submenus; Back always returns to Root.
    /// </summary>
    internal enum Page
    {
        Root,
        Speech,
        Audio,
        Gameplay,
    }
}
