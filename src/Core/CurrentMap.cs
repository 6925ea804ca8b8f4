using System.Globalization;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Reads the game's current map (a number and a short prefix) through its CGameData
/// singleton. The pair is read twice per sample and a map id is published only once
/// two consecutive samples agree.
/// </summary>
internal static class CurrentMap
{
    private const string Tag = "CurrentMap";

    private static nuint _singletonSlot;

    //   CGameData + 0x40    = MapData pointer
    //   MapData + 0x1F0     = map number (int)
    //   MapData + 0x1F4     = map prefix (8-byte string)
    private const int GameDataMapData = 0x40;
    private const int MapDataNumber = 0x1f0;
    private const int MapDataPrefix = 0x1f4;
    private const int MapDataPrefixSize = 8;     // prefix array size
    private enum ReadFail { None, NoAnchor, SlotUnreadable, SingletonNull,
        MapPtrUnreadable, MapDataNull, FieldsUnreadable,
        PrefixUnterminated, Unstable, Exception }

    private static int _id;
    private static int _lastLoggedId = -1;
    private static ReadFail _lastLoggedFail = ReadFail.None;

    // Pending stable read: published only on agreement of two consecutive samples.
    private static string _pendingPrefix = string.Empty;
    private static int _pendingNumber;
    private static bool _havePending;
    private static bool _warnedPrefix;

    /// <summary>
    /// Bank start for each map prefix:
    ///   t → 10000,  d → 20000,  h → 30000,  e → 40000,  w → 50000
    /// Any other prefix has no bank (0).
    /// </summary>
    internal static int PrefixBase(string prefix) => prefix switch
    {
        "t" => 10000,
        "d" => 20000,
        "h" => 30000,
        "e" => 40000,
        "w" => 50000,
        _   => 0,
    };

    /// <summary>
    /// Current map number combined with its prefix (bank + number): "t"+1003 -> 11003.
    /// 0 while no stable map is known.
    /// </summary>
    public static int Id => Volatile.Read(ref _id);

    internal static string? Name
    {
        get
        {
            int id = Id;
            // The bank is the ten-thousands digit, so 11003 gives bank 1 ('t') and number 1003,
            // shown as "t1003".
            int bank = id / 10000;
            char category = bank switch
            {
                1 => 't',
                2 => 'd',
                3 => 'h',
                4 => 'e',
                5 => 'w',
                _ => '\0'
            };
            int number = id % 10000;
            // Id 0 and any id outside banks 1–5 give null, matching Encode which never yields
            // those.
            return category != '\0' && number != 0
                ? $"{category}{number.ToString("D4", CultureInfo.InvariantCulture)}"
                : null;
        }
    }

    /// <summary>
    /// Resolves CGameData from its RTTI and locates the data global that holds the
    /// singleton through the global loaded by its constructor.
    /// </summary>
    public static bool Initialize()
    {
        GameClass? gameData = Resolver.Class(Resolver.Global("CGameData"));
        if (gameData == null)
        {
            Logger.Log(Tag, "unavailable: CGameData could not be identified from RTTI");
            return false;
        }

        if (gameData.Ctor == 0)
        {
            Logger.Log(Tag, "unavailable: CGameData ctor/dtor could not be separated");
            return false;
        }

        // The singleton is found as the data global the constructor loads; without it every sample
        // fails with NoAnchor.
        _singletonSlot = Resolver.GlobalLoadedBy("CGameData singleton", gameData.Ctor);
        if (_singletonSlot == 0)
        {
            Logger.Log(Tag, "unavailable: the CGameData getter loads no data global");
            return false;
        }

        Logger.Log(Tag, $"ready: singleton slot 0x{_singletonSlot:X16}");
        return true;
    }

    /// <summary>One guarded read of the two fields. Does not know about stability.</summary>
    private static unsafe ReadFail TryReadRaw(out int number, out string prefix)
    {
        number = 0;
        prefix = string.Empty;

        if (_singletonSlot == 0)
            return ReadFail.NoAnchor;
        // Each pointer hop is checked for readability before dereferencing, since the game may
        // free or swap these objects between frames.
        if (!SafeMemory.IsReadable((nint)_singletonSlot, sizeof(nuint)))
            return ReadFail.SlotUnreadable;
        nuint singleton = *(nuint*)_singletonSlot;
        if (singleton == 0)
            return ReadFail.SingletonNull;
        if (!SafeMemory.IsReadable((nint)singleton + GameDataMapData, sizeof(nuint)))
            return ReadFail.MapPtrUnreadable;
        nuint mapPtr = *(nuint*)((nint)singleton + GameDataMapData);
        if (mapPtr == 0)
            return ReadFail.MapDataNull;
        // Number and prefix are adjacent, so one check covers the 4-byte int and the 8-byte
        // prefix.
        if (!SafeMemory.IsReadable((nint)mapPtr + MapDataNumber, 4 + MapDataPrefixSize))
            return ReadFail.FieldsUnreadable;
        number = *(int*)((nint)mapPtr + MapDataNumber);
        // A prefix without a terminator inside its 8 bytes is treated as a bad read rather than
        // truncated.
        string? text = SafeMemory.ReadCString((nint)mapPtr + MapDataPrefix, MapDataPrefixSize);
        if (text == null)
            return ReadFail.PrefixUnterminated;
        prefix = text;
        return ReadFail.None;
    }

    /// <summary>
    /// Pair read that must agree twice in a row, so a half-written pair is never
    /// reported as a map.
    /// </summary>
    private static ReadFail ReadPair(out int number, out string prefix)
    {
        ReadFail fail = TryReadRaw(out number, out prefix);
        if (fail != ReadFail.None)
            return fail;

        ReadFail second = TryReadRaw(out int n2, out string? p2);
        if (second != ReadFail.None)
            return second;

        // Two raw reads in one call catch a pair torn by a concurrent write; agreement across
        // calls is checked separately in Sample.
        if (number != n2 || !string.Equals(prefix, p2, StringComparison.Ordinal))
            return ReadFail.Unstable;

        return ReadFail.None;
    }

    /// <summary>prefix auto-translated via PrefixBase; 0 = cannot determine number or prefix.</summary>
    private static int Encode(int number, string prefix)
    {
        // Numbers must fit in four digits so bank + number never reaches the next bank; 10000
        // would turn "t" into bank 2.
        if (number < 1 || number > 9999)
            return 0;
        if (prefix.Length == 0)
            return 0;
        int bank = PrefixBase(prefix);
        if (bank == 0)
        {
            // The unknown-prefix warning is logged once for the whole run, not once per prefix.
            if (!_warnedPrefix)
            {
                _warnedPrefix = true;
                Logger.Log(Tag, $"unknown map prefix \"{prefix}\" (number {number}) — map id unavailable");
            }
            return 0;
        }
        return bank + number;
    }

    /// <summary>
    /// Fold one fresh sample into the cache. A map is published only when this sample
    /// agrees with the previous one; otherwise the id is withheld.
    /// </summary>
    public static void Sample()
    {
        ReadFail fail;
        int number;
        string prefix;
        try
        {
            fail = ReadPair(out number, out prefix);
        }
        catch (Exception ex)
        {
            LogFail(ReadFail.Exception, ex.Message);
            Reject();
            return;
        }
        if (fail != ReadFail.None)
        {
            LogFail(fail);
            Reject();
            return;
        }

        // Publishing needs two agreeing samples across polls on top of the in-call double read, so
        // a map change reports 0 for one poll first.
        bool matched = _havePending && number == _pendingNumber && string.Equals(prefix, _pendingPrefix, StringComparison.Ordinal);
        _pendingNumber = number;
        _pendingPrefix = prefix;
        _havePending = true;

        if (!matched)
        {
            // First sample of a candidate state: withhold until the next poll agrees.
            Publish(0);
            return;
        }
        // Passing None resets the failure streak, so the next failure of the same kind is logged
        // again.
        LogFail(ReadFail.None);

        Publish(Encode(number, prefix));
    }

    /// <summary>A failed read or a pending-state change: nothing stable, nothing published.</summary>
    private static void Reject()
    {
        // Clearing the pending state makes the first good read after a failure a fresh candidate
        // that must be confirmed.
        _havePending = false;
        _pendingPrefix = string.Empty;
        _pendingNumber = 0;
        Publish(0);
    }

    /// <summary>Logs a read failure once per change of failure kind.</summary>
    private static void LogFail(ReadFail fail, string? detail = null)
    {
        if (fail == _lastLoggedFail)
            return;
        _lastLoggedFail = fail;

        if (fail == ReadFail.None)
            return; // nothing to report, but the streak is broken
        Logger.Log(Tag, detail == null
            ? $"read rejected: {fail}"
            : $"read rejected: {fail} ({detail})");
    }

    /// <summary>Publish a new id and log transitions only — no per-tick spam.</summary>
    private static void Publish(int id)
    {
        // The id is written with Volatile so readers of Id on other threads see the latest value;
        // the logging fields are not synchronised.
        Volatile.Write(ref _id, id);
        if (id != _lastLoggedId)
        {
            _lastLoggedId = id;
            Logger.Log(Tag, id == 0 ? $"map id unavailable" : $"map id {id}");
        }
    }
}
