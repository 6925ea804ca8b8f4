/*
 * Speaks what the field menu's Log tab records by detouring four native cell functions, each
 * located by a byte-pattern scan. Initialize returns a handler only when all four patterns are
 * found and hooked, and null otherwise. Each detour runs the game's original function first, then
 * builds a sentence from the arguments and hands it to SpeechManager. All four detours share one
 * timestamp through IsFirstOfBurst, so a burst can mix EXP, yen and level events. Dispose disables
 * whichever hooks exist.
 */
using System;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers
{
    /// Hooks the field-menu Log tab. Four FieldLog cell event dispatchers
    /// fire when something is earned:
    ///   * EXP (signature SIG_EXP)
    ///   * Yen (signature SIG_YEN)
    ///   * Level progress (SIG_LEVEL)
    ///   * Digimon level progress (SIG_LEVEL_DIGIMON)
    ///
    /// Each event is spoken as it arrives. Events that follow within a
    /// 1-second burst window are queued behind the first instead of
    /// interrupting it.
    internal sealed class FieldLogHandler : IDisposable
    {
        /// <summary>
        /// Prefix for every log line this handler writes.
        /// </summary>
        private const string Tag = "FieldLog";

        /// <summary>
        /// SIG_EXP and SIG_YEN share their prefix and suffix and differ only in a short middle run,
        /// so an edit to either must keep the bytes that tell them apart.
        /// </summary>
        private const string SIG_EXP =
            "48 89 5C 24 18 48 89 74 24 20 55 57 41 54 41 56 41 57 48 8D 6C 24 E0 " +
            "48 81 EC 20 01 00 00 48 8B 05 73 6F 48 01 48 33 C4 48 89 45 10 " +
            "44 8B F2";

        private const string SIG_YEN =
            "48 89 5C 24 18 48 89 74 24 20 55 57 41 54 41 56 41 57 48 8D 6C 24 E0 " +
            "48 81 EC 20 01 00 00 48 8B 05 43 62 48 01 48 33 C4 48 89 45 10 " +
            "44 8B F2";

        private const string SIG_LEVEL =
            "40 55 53 56 57 41 54 41 56 41 57 48 8D 6C 24 E9 " +
            "48 81 EC 00 01 00 00 48 8B 05 5A 56 48 01 48 33 C4 48 89 45 07 " +
            "41 8B F1 45 8B F0 48 8B D9";

        private const string SIG_LEVEL_DIGIMON =
            "48 89 5C 24 20 55 56 57 48 83 EC 40 4C 89 64 24 60 " +
            "44 89 CE 45 31 E4 4C 89 74 24 68";

        /// <summary>
        /// The delegate parameter lists must match the native functions' argument layout, because
        /// the hook library forwards arguments through them; a mismatch would pass wrong values to
        /// both the detour and the original.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ExpCellDelegate(nint cell, int expValue);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void YenCellDelegate(nint cell, int yenValue);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void LevelCellDelegate(
            nint cell,
            nint param2,
            int beforePct,
            int afterPct,
            nint param5,
            int maxPct);

        /// <summary>
        /// The p3–p7 parameters are unnamed; the detour only interprets p6 and p7, as level
        /// candidates.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void LevelDigimonCellDelegate(
            nint cell,
            int digimonId,
            int param3, int param4, int param5, int param6, int param7);

        // Only the first event of a burst interrupts current speech; the
        // rest of the burst is queued behind it.
        private static readonly TimeSpan BATCH_GAP = TimeSpan.FromSeconds(1);
        /// <summary>
        /// MinValue makes the very first event count as the start of a burst, since its gap from
        /// now is far over one second.
        /// </summary>
        private DateTime _lastFireTime = DateTime.MinValue;

        /// <summary>
        /// The hook fields stay null when Install returns early, which is why Dispose uses
        /// null-conditional calls.
        /// </summary>
        private IHook<ExpCellDelegate>? _expHook;
        private IHook<YenCellDelegate>? _yenHook;
        private IHook<LevelCellDelegate>? _levelHook;
        private IHook<LevelDigimonCellDelegate>? _levelDigimonHook;

        public FieldLogHandler()
        {
        }

        /// <summary>
        /// A null return means no hook was created, so callers must not keep or dispose a handler
        /// in that case.
        /// </summary>
        public static FieldLogHandler? Initialize(IReloadedHooks hooks)
        {
            var handler = new FieldLogHandler();
            if (!handler.Install(hooks))
            {
                return null;
            }
            return handler;
        }

        private bool Install(IReloadedHooks hooks)
        {
            // FindPattern returns 0 when a pattern is missing, which the checks below rely on.
            nuint expAddr = SigScanHelper.FindPattern("FieldLog_exp", SIG_EXP, 0);
            nuint yenAddr = SigScanHelper.FindPattern("FieldLog_yen", SIG_YEN, 0);
            nuint levelAddr = SigScanHelper.FindPattern("FieldLog_level", SIG_LEVEL, 0);
            nuint levelDigimonAddr = SigScanHelper.FindPattern(
                "FieldLog_levelDigimon",
                SIG_LEVEL_DIGIMON,
                0);

            // All four results are checked before any hook is created, so every missing pattern is
            // logged together and no partial set of hooks is installed.
            bool allFound = true;

            if ((nint)expAddr == 0)
            {
                Logger.Log(Tag, "FAILED: EXP cell sig not found");
                allFound = false;
            }
            if ((nint)yenAddr == 0)
            {
                Logger.Log(Tag, "FAILED: Yen cell sig not found");
                allFound = false;
            }
            if ((nint)levelAddr == 0)
            {
                Logger.Log(Tag, "FAILED: Level cell sig not found");
                allFound = false;
            }
            if ((nint)levelDigimonAddr == 0)
            {
                Logger.Log(Tag, "FAILED: Level-digimon cell sig not found");
                allFound = false;
            }

            if (!allFound)
            {
                return false;
            }

            // Each hook is activated and then enabled; from then on, game calls to that function
            // go through the detour.
            _expHook = hooks.CreateHook<ExpCellDelegate>(ExpDetour, (long)expAddr);
            _expHook.Activate();
            _expHook.Enable();

            _yenHook = hooks.CreateHook<YenCellDelegate>(YenDetour, (long)yenAddr);
            _yenHook.Activate();
            _yenHook.Enable();

            _levelHook = hooks.CreateHook<LevelCellDelegate>(LevelDetour, (long)levelAddr);
            _levelHook.Activate();
            _levelHook.Enable();

            _levelDigimonHook = hooks.CreateHook<LevelDigimonCellDelegate>(
                LevelDigimonDetour,
                (long)levelDigimonAddr);
            _levelDigimonHook.Activate();
            _levelDigimonHook.Enable();

            // Addresses are logged as 16-digit hex to confirm which matches were hooked.
            Logger.Log(Tag, $"Hooks installed: exp=0x{expAddr:X16} yen=0x{yenAddr:X16} " +
                $"level=0x{levelAddr:X16} levelDigi=0x{levelDigimonAddr:X16}");
            return true;
        }

        /// <summary>
        /// The gap is measured from the previous event, not from the start of the burst. For
        /// example, events at 0.0s, 0.4s and 1.3s give true, false, false, and a further event at
        /// 2.5s gives true. The comparison is strict, so a gap of exactly one second still counts
        /// as the same burst.
        /// </summary>
        private bool IsFirstOfBurst()
        {
            var now = DateTime.UtcNow;
            bool first = (now - _lastFireTime) > BATCH_GAP;
            _lastFireTime = now;
            return first;
        }

        private void ExpDetour(nint cell, int expValue)
        {
            // The original runs before the try block, so the game's own cell update happens even
            // if building or speaking the message throws.
            _expHook!.OriginalFunction(cell, expValue);
            try
            {
                bool first = IsFirstOfBurst();
                string msg = $"Got {expValue} experience.";
                Logger.Log(Tag, $"EXP cell: value={expValue} first={first}");
                // When there is no SpeechManager, nothing is spoken, but the burst timestamp has
                // still been updated.
                SpeechManager.Instance?.Speak(msg, first, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Tag, "ExpDetour error: " + ex.Message);
            }
        }

        private void YenDetour(nint cell, int yenValue)
        {
            _yenHook!.OriginalFunction(cell, yenValue);
            try
            {
                bool first = IsFirstOfBurst();
                string msg = $"Got {yenValue} yen.";
                Logger.Log(Tag, $"Yen cell: value={yenValue} first={first}");
                SpeechManager.Instance?.Speak(msg, first, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Tag, "YenDetour error: " + ex.Message);
            }
        }

        private void LevelDetour(
            nint cell, nint param2, int beforePct, int afterPct, nint param5, int maxPct)
        {
            _levelHook!.OriginalFunction(cell, param2, beforePct, afterPct, param5, maxPct);
            try
            {
                bool first = IsFirstOfBurst();
                // For example, before=80, after=100, max=100 gives "Level up. Experience 80
                // percent."; before=20, after=45, max=100 gives "Experience 20 percent to 45
                // percent."
                bool levelUp = afterPct >= maxPct;
                string msg = levelUp
                    ? $"Level up. Experience {beforePct} percent."
                    : $"Experience {beforePct} percent to {afterPct} percent.";

                Logger.Log(Tag, $"Level cell: before={beforePct} after={afterPct} " +
                    $"max={maxPct} levelUp={levelUp} first={first}");
                SpeechManager.Instance?.Speak(msg, first, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Tag, "LevelDetour error: " + ex.Message);
            }
        }

        private void LevelDigimonDetour(
            nint cell, int digimonId, int p3, int p4, int p5, int p6, int p7)
        {
            _levelDigimonHook!.OriginalFunction(cell, digimonId, p3, p4, p5, p6, p7);
            try
            {
                bool first = IsFirstOfBurst();
                string name = ResolveDigimonName(digimonId);
                // p7 is preferred when it lies in 1–199; otherwise p6 is used. For example, p7=0
                // and p6=12 give 12. The range is checked again before the level is spoken.
                int announceLevel = p7 is > 0 and < 200 ? p7 : p6;

                // Read the cell's numeric block for logging and the percent.
                int f16c = ReadCellInt(cell, 0x16c);
                int f170 = ReadCellInt(cell, 0x170);
                int f174 = ReadCellInt(cell, 0x174);
                int f178 = ReadCellInt(cell, 0x178);
                int f17c = ReadCellInt(cell, 0x17c);
                int f180 = ReadCellInt(cell, 0x180);
                int f184 = ReadCellInt(cell, 0x184);
                int f188 = ReadCellInt(cell, 0x188);
                // Progress is the distance from the +0x178 value to +0x188 over its distance to
                // +0x17c. For example, 1000, 1500 and 1250 give 250*100/500 = 50. Integer division
                // truncates, and the clamp keeps results in 0–100.
                int dXpInLevel = f188 - f178;
                int dXpNeeded = f17c - f178;
                // If XP need is zero or negative, skip the percent rather than
                // divide by zero.
                int pct = dXpNeeded > 0
                    ? Math.Clamp(dXpInLevel * 100 / dXpNeeded, 0, 100)
                    : -1;

                Logger.Log(Tag, $"LevelDigimon: id={digimonId} ({name}) " +
                    $"p3={p3} p4={p4} p5={p5} p6={p6} p7={p7} announce-level={announceLevel} | " +
                    $"cell +0x16c={f16c} +0x170={f170} +0x174={f174} " +
                    $"+0x178={f178} +0x17c={f17c} +0x180={f180} +0x184={f184} +0x188={f188} | " +
                    $"xpInLevel={dXpInLevel} xpNeeded={dXpNeeded} percent={pct} first={first}");

                string segment;
                // When p6 is used and it also falls outside 1–199, only the name is spoken.
                if (announceLevel is > 0 and < 200)
                {
                    if (pct >= 0)
                    {
                        // Gives, for example, "name, level 12, 50 percent to level 13."
                        segment = $"{name}, level {announceLevel}, {pct} percent to level {announceLevel + 1}.";
                    }
                    else
                    {
                        segment = $"{name}, level {announceLevel}.";
                    }
                }
                else
                {
                    segment = name;
                }

                SpeechManager.Instance?.Speak(segment, first, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Tag, "LevelDigimonDetour error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads four bytes at cell plus offset as an int; the catch returns -1 for any exception
        /// it receives.
        /// </summary>
        private static unsafe int ReadCellInt(nint cell, int offset)
        {
            try { return *(int*)((byte*)cell + offset); }
            catch { return -1; }
        }

        /// <summary>
        /// The name comes from the status row's CharNameKey looked up in the "char_name" text
        /// table. If the row or the text capture is missing, or the text is blank, the fallback is
        /// "id N".
        /// </summary>
        private static string ResolveDigimonName(int digimonId)
        {
            var row = DigimonStatusData.Get(digimonId);
            var cap = TextCapture.Instance;
            if (row is not null && cap is not null)
            {
                string name = cap.LookupText("char_name", row.CharNameKey);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            return $"id {digimonId}";
        }

        /// <summary>
        /// Only disables the hooks; the fields keep their references.
        /// </summary>
        public void Dispose()
        {
            _expHook?.Disable();
            _yenHook?.Disable();
            _levelHook?.Disable();
            _levelDigimonHook?.Disable();
        }
    }
}
