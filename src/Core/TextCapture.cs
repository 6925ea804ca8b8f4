using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EVROTEC.Accessibility.Handlers;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Captures all text lookups performed by the game's text system.
/// Uses string pattern matching for discovery instead of hardcoded addresses.
/// </summary>
internal sealed class TextCapture : IFrameHandler, IDisposable
{
    // Pattern-discovered function pointer types
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint TextLookupByStringDelegate(nint manager, nint tableName, nint stringKey, int param4);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint TextLookupByIdDelegate(nint manager, nint tableName, int rowId, int param4);

    public static TextCapture Instance { get; private set; }

    /// <summary>
    /// The manager the game resolves text through. Only the game's own
    /// lookups assign it, as they pass through the hooks.
    /// </summary>
    public nint ManagerPtr { get; private set; }

    /// <summary>
    /// True when the game-native string lookup hook installed: the mod's
    /// own text provider can then serve strings by calling straight back
    /// into the game.
    /// </summary>
    internal bool NativeStringsAvailable => _stringHook is not null;

    private readonly object _captureLock = new();
    private List<CaptureEntry> _currentFrameCaptures = [];
    private HashSet<CaptureEntry> _previousFrame = [];
    private bool _firstFrame = true;

    // Cache addr → (tableName, shouldFilter) so hot path never allocates strings
    private static readonly ConcurrentDictionary<nint, (string TableName, bool ShouldFilter)> _tableInfoCache = new();

    // Regex patterns for format code stripping (pre-compiled for mod loading)
    private static readonly Regex FormatColor = new(@"\{fc\d+((?:[^{}]|\{[^}]*\})*)\}", RegexOptions.Compiled);
    /// <summary>
    /// Keeps only the last slash-separated choice, e.g. "{pf(A/B)}" becomes "B".
    /// </summary>
    private static readonly Regex FormatPlatform = new(@"\{pf\(([^)]*)\)\}", RegexOptions.Compiled);
    /// <summary>
    /// The optional trailing brace also takes a doubled closing brace after an icon code.
    /// </summary>
    private static readonly Regex FormatIcon = new(@"\{is[^}]*\}(?:\})?", RegexOptions.Compiled);
    private static readonly Regex FormatImage = new(@"\{image\([^)]*\)\}", RegexOptions.Compiled);
    private static readonly Regex FormatNumber = new(@"\{n\d+\}", RegexOptions.Compiled);
    private static readonly Regex FormatData = new(@"\{d\d+\}", RegexOptions.Compiled);
    /// <summary>
    /// Runs last and removes any brace code the earlier patterns left.
    /// </summary>
    private static readonly Regex FormatRemaining = new(@"\{[^}]*\}", RegexOptions.Compiled);

    private IHook<TextLookupByStringDelegate> _stringHook;
    private IHook<TextLookupByIdDelegate> _idHook;

    /// <summary>Entry for deduping lookups within a frame</summary>
    internal readonly struct CaptureEntry : IEquatable<CaptureEntry>
    {
        public readonly string TableName;
        public readonly string Key;  // Key can be string or int ID
        public readonly string Text;

        public CaptureEntry(string tableName, string key, string text)
        {
            TableName = tableName;
            Key = key;
            Text = text;
        }

        /// <summary>
        /// Equality ignores Text, so the same table and key with changed text counts as unchanged,
        /// and no NEW or GONE line is logged for it.
        /// </summary>
        public bool Equals(CaptureEntry other) => TableName == other.TableName && Key == other.Key;
        public override bool Equals(object obj) => obj is CaptureEntry other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(TableName, Key);
    }

    public TextCapture() { }

    public static TextCapture Initialize(IReloadedHooks hooks)
    {
        var capture = new TextCapture();
        // Instance is set only when at least one hook installed; otherwise Initialize returns
        // null.
        if (!capture.InstallHooks(hooks))
            return null;
        Instance = capture;
        return capture;
    }

    private bool InstallHooks(IReloadedHooks hooks)
    {
        // Succeeds if either hook installs, so either hook field may stay null. The id lookup is
        // searched near the string lookup's address.
        bool success = false;

        // Find text lookup functions using pattern scanning
        var stringLookup = Resolver.ByStrings(
            "TextLookupByString",
            "No Text",      // Error message in string lookup
            "_dlc%02d");    // DLC text access pattern

        var idLookup = Resolver.NearestReferencer(
            "TextLookupById",
            "_dlc%02d",
            stringLookup);

        if (stringLookup != 0)
        {
            // Exceptions from hook creation are not caught here; they propagate out of Initialize.
            _stringHook = hooks.CreateHook<TextLookupByStringDelegate>(StringLookupDetour, (long)stringLookup);
            _stringHook.Activate();
            _stringHook.Enable();
            Logger.Log(nameof(TextCapture), $"String lookup hook installed at 0x{stringLookup:X16}");
            success = true;
        }
        else
            Logger.Log(nameof(TextCapture), "WARNING: string lookup not resolved");

        if (idLookup != 0)
        {
            _idHook = hooks.CreateHook<TextLookupByIdDelegate>(IdLookupDetour, (long)idLookup);
            _idHook.Activate();
            _idHook.Enable();
            Logger.Log(nameof(TextCapture), $"ID lookup hook installed at 0x{idLookup:X16}");
            success = true;
        }
        else
            Logger.Log(nameof(TextCapture), "WARNING: id lookup not resolved");

        return success;
    }

    private static (string TableName, bool ShouldFilter) GetTableInfo(nint tableNamePtr)
    {
        // Cache hit — no allocation
        if (_tableInfoCache.TryGetValue(tableNamePtr, out var cached))
            return cached;

        // Cache miss — one-time string allocation per unique table pointer
        var name = Marshal.PtrToStringUTF8(tableNamePtr) ?? "";
        // An empty name is never marked filtered, but both detours skip empty names anyway.
        var result = (name, !string.IsNullOrEmpty(name) && ShouldFilterTable(name));
        _tableInfoCache[tableNamePtr] = result;
        return result;
    }

    private nint StringLookupDetour(nint manager, nint tableNamePtr, nint stringKeyPtr, int param4)
    {
        // Always update the manager pointer: the game's own lookup has
        // resolved a table, so the mod's provider may safely call it.
        ManagerPtr = manager;

        // Serve from the mod's own tables first; the game's lookup answers
        // whatever they do not hold.
        nint result = nint.Zero;
        // A non-zero result from the mod's tables skips the game's lookup entirely, yet it is
        // still captured below like game text.
        try { result = NativeModText.Lookup(tableNamePtr, stringKeyPtr); }
        catch (Exception ex) { Logger.Log(nameof(NativeModText), ex.Message); }
        if (result == nint.Zero)
            result = _stringHook.OriginalFunction(manager, tableNamePtr, stringKeyPtr, param4);

        try
        {
            var (tableName, shouldFilter) = GetTableInfo(tableNamePtr);
            if (!string.IsNullOrEmpty(tableName) && !shouldFilter)
            {
                var key = Marshal.PtrToStringUTF8(stringKeyPtr);
                var text = result != 0 ? Marshal.PtrToStringUTF8(result) : "";

                // The detours can run on a different thread from OnFrame, so the list is appended
                // to only under the lock.
                lock (_captureLock)
                    _currentFrameCaptures.Add(new CaptureEntry(tableName, key ?? "", text ?? ""));
            }
        }
        catch { /* Ignore text read errors */ }

        return result;
    }

    /// <summary>
    /// Invoked on every id lookup from a table that is not filtered, with the
    /// table name and row id, after the original id lookup has run. Fires
    /// whether or not the row's text is empty.
    /// </summary>
    public static event Action<string, int> OnIdLookup;

    private nint IdLookupDetour(nint manager, nint tableNamePtr, int rowId, int param4)
    {
        ManagerPtr = manager;
        nint result = _idHook.OriginalFunction(manager, tableNamePtr, rowId, param4);

        try
        {
            var (tableName, shouldFilter) = GetTableInfo(tableNamePtr);
            if (!string.IsNullOrEmpty(tableName) && !shouldFilter)
            {
                var text = result != 0 ? Marshal.PtrToStringUTF8(result) : "";

                lock (_captureLock)
                    _currentFrameCaptures.Add(new CaptureEntry(tableName, rowId.ToString(), text ?? ""));

                // Push observers see the lookup regardless of whether the captured
                // text was empty. A row whose text is empty is still part of the
                // page semantically — a screen watcher should be told so it can
                // track section boundaries, even though no audible utterance is
                // generated for that row.
                try { OnIdLookup?.Invoke(tableName, rowId); }
                catch (Exception ex) { Logger.Log(nameof(TextCapture), "OnIdLookup subscriber threw: " + ex.Message); }
            }
        }
        catch { /* Ignore text read errors */ }

        return result;
    }

    /// <summary>
    /// Called after each frame to process captured text and log changes.
    /// </summary>
    public void OnFrame()
    {
        List<CaptureEntry> frameCaptures;

        lock (_captureLock)
        {
            // A frame with no lookups keeps _previousFrame, so the queries below still see the
            // last non-empty frame, and nothing is logged as GONE.
            if (_currentFrameCaptures.Count == 0) return;

            // Swapping in a fresh list lets the detours keep appending while this frame is
            // processed outside the lock.
            frameCaptures = _currentFrameCaptures;
            _currentFrameCaptures = [];
        }

        // Dedupe captures in this frame
        var frameUnique = new HashSet<CaptureEntry>(frameCaptures);

        // The first frame logs every entry at Log level; later frames log only differences, at
        // Debug.
        if (_firstFrame)
        {
            _firstFrame = false;
            Logger.Log(nameof(TextCapture), $"First frame: {frameUnique.Count} unique text lookups");

            foreach (var entry in frameUnique)
            {
                var stripped = StripFormatCodes(entry.Text);
                if (!string.IsNullOrWhiteSpace(stripped))
                {
                    var display = Truncate(stripped, 80);
                    Logger.Log(nameof(TextCapture), $"  [{entry.TableName}:{entry.Key}] \"{display}\"");
                }
            }

            _previousFrame = frameUnique;
            return;
        }

        // Log new captures (in current frame but not previous)
        foreach (var entry in frameUnique)
        {
            if (!_previousFrame.Contains(entry))
            {
                var stripped = StripFormatCodes(entry.Text);
                if (!string.IsNullOrWhiteSpace(stripped))
                {
                    var display = Truncate(stripped, 80);
                    Logger.Debug(nameof(TextCapture), $"NEW: [{entry.TableName}:{entry.Key}] \"{display}\"");
                }
            }
        }

        // Log disappeared (in previous frame but not current)
        foreach (var entry in _previousFrame)
        {
            if (!frameUnique.Contains(entry))
            {
                var stripped = StripFormatCodes(entry.Text);
                if (!string.IsNullOrWhiteSpace(stripped))
                {
                    var display = Truncate(stripped, 80);
                    Logger.Debug(nameof(TextCapture), $"GONE: [{entry.TableName}:{entry.Key}] \"{display}\"");
                }
            }
        }

        _previousFrame = frameUnique;
    }

    /// <summary>
    /// Find a capture from the last processed frame whose key starts with the given prefix.
    /// Returns the capture entry if found, null otherwise.
    /// Useful for string provider handlers that need to know what label is currently shown.
    /// </summary>
    public CaptureEntry? FindCurrentByKeyPrefix(string keyPrefix)
    {
        // The set has no defined order, so when several entries match, which one is returned is
        // unspecified.
        foreach (var entry in _previousFrame)
        {
            if (entry.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Find a capture from a specific table in the last processed frame.
    /// </summary>
    public CaptureEntry? FindCurrentByTable(string tableName)
    {
        foreach (var entry in _previousFrame)
        {
            if (entry.TableName == tableName)
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Find all captures from a specific table in the last processed frame.
    /// </summary>
    public IEnumerable<CaptureEntry> FindAllCurrentByTable(string tableName)
    {
        foreach (var entry in _previousFrame)
        {
            if (entry.TableName == tableName)
                yield return entry;
        }
    }

    /// <summary>
    /// Check if a specific string key was captured in the last processed frame.
    /// </summary>
    public bool IsCurrentlyDisplayed(string key)
    {
        foreach (var entry in _previousFrame)
        {
            if (entry.Key == key)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Look up text from a specific table and key.
    /// </summary>
    public string LookupText(string tableName, string key)
    {
        // Needs a game lookup to have passed through a hook first so that ManagerPtr is known. The
        // original is called directly, so this lookup is neither captured nor served from the
        // mod's tables.
        if (ManagerPtr == nint.Zero || _stringHook is null)
            return null;

        nint tableNamePtr = Marshal.StringToCoTaskMemUTF8(tableName);
        nint keyPtr = Marshal.StringToCoTaskMemUTF8(key);

        try
        {
            nint result = _stringHook.OriginalFunction(ManagerPtr, tableNamePtr, keyPtr, 0);
            if (result == nint.Zero) return null;

            var text = Marshal.PtrToStringUTF8(result);
            // Empty text is reported as null, the same as a missing row.
            return string.IsNullOrEmpty(text) ? null : StripFormatCodes(text);
        }
        catch { return null; }
        finally
        {
            // The strings are freed only after the result has been read into a managed string.
            Marshal.FreeCoTaskMem(tableNamePtr);
            Marshal.FreeCoTaskMem(keyPtr);
        }
    }

    /// <summary>
    /// Look up text by row ID from a specific table.
    /// </summary>
    public string LookupTextById(string tableName, int rowId)
    {
        if (ManagerPtr == nint.Zero || _idHook is null)
            return null;

        nint tableNamePtr = Marshal.StringToCoTaskMemUTF8(tableName);

        try
        {
            nint result = _idHook.OriginalFunction(ManagerPtr, tableNamePtr, rowId, 0);
            if (result == nint.Zero) return null;

            var text = Marshal.PtrToStringUTF8(result);
            return string.IsNullOrEmpty(text) ? null : StripFormatCodes(text);
        }
        catch { return null; }
        finally
        {
            Marshal.FreeCoTaskMem(tableNamePtr);
        }
    }

    /// <summary>
    /// Look up text by row ID and return the raw text, format codes included.
    /// </summary>
    public string LookupTextByIdRaw(string tableName, int rowId)
    {
        if (ManagerPtr == nint.Zero || _idHook is null)
            return null;

        nint tableNamePtr = Marshal.StringToCoTaskMemUTF8(tableName);

        try
        {
            nint result = _idHook.OriginalFunction(ManagerPtr, tableNamePtr, rowId, 0);
            if (result == nint.Zero) return null;

            var text = Marshal.PtrToStringUTF8(result);
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch { return null; }
        finally
        {
            Marshal.FreeCoTaskMem(tableNamePtr);
        }
    }

    public void Dispose()
    {
        _stringHook?.Disable();
        _idHook?.Disable();
        Logger.Log(nameof(TextCapture), "Hooks disabled");
        Instance = null;
    }

    /// <summary>
    /// Tables whose names end in "_dx11" are never captured.
    /// </summary>
    private static bool ShouldFilterTable(string tableName) =>
        tableName.EndsWith("_dx11", StringComparison.Ordinal);

    internal static string StripFormatCodes(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('{'))
            return text;

        var result = FormatColor.Replace(text, "$1");
        result = FormatPlatform.Replace(result, m =>
        {
            var parts = m.Groups[1].Value.Split('/');
            return parts[^1];
        });
        result = FormatImage.Replace(result, "");
        result = FormatIcon.Replace(result, "");
        result = FormatNumber.Replace(result, "");
        result = FormatData.Replace(result, "");
        result = FormatRemaining.Replace(result, "");
        return result.Trim();
    }

    /// <summary>
    /// For example, a 100-character text becomes its first 80 characters plus "...", 83 in all.
    /// </summary>
    private static string Truncate(string text, int maxLength) =>
        text.Length > maxLength ? text[..maxLength] + "..." : text;
}
