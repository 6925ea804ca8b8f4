/*
 * Supplies this program's own strings to a native text lookup when asked for one of its prefixed
 * keys in one of three message tables, and returns zero for anything else. Each string is
 * converted to a UTF-8 buffer once per key and UI culture, then reused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core
{
    // The caller passes a fixed 64-byte table identifier. Match only that native
    // vocabulary after validating the outer key, and retain UTF-8 lookup buffers
    // for the caller's pointer-lifetime contract.
    internal static class NativeModText
    {
        internal const string Prefix = "__evrotec_";
        private static readonly ConcurrentDictionary<(string, string), Lazy<nint>> Strings = new();
        internal static nint Lookup(nint tablePointer, nint keyPointer)
        {
            // Checks a single byte before reading the whole key, so keys not starting with an
            // underscore are rejected after one read.
            if (keyPointer == IntPtr.Zero || Marshal.ReadByte(keyPointer) != (byte)'_') return IntPtr.Zero;
            var key = SafeMemory.ReadCString(keyPointer, 96);
            if (key == null || !key.StartsWith(Prefix, StringComparison.Ordinal)) return IntPtr.Zero;
            string suffix = key[Prefix.Length..];
            if (!Keys.Contains(suffix)) return IntPtr.Zero;
            string table = SafeMemory.ReadCString(tablePointer, 64);
            // The table is read only after the key matches.
            if (table != "common_message" && table != "common_message_dx11" && table != "info_message") return IntPtr.Zero;
            string culture = CultureInfo.CurrentUICulture.Name;
            var pair = (suffix, culture);
            // Lazy makes concurrent first requests for a pair share one allocation. Buffers are
            // never freed, which keeps every returned pointer valid.
            return Strings.GetOrAdd(pair, _ => new(() =>
                Marshal.StringToCoTaskMemUTF8(ModText.Get(pair.suffix)))).Value;
        }
        /// <summary>
        /// Lists the six suffixes recognised after the prefix.
        /// </summary>
        private static readonly HashSet<string> Keys = new()
        {
            "AccessTitle", "AccessSaveFailed", "AccessEngineUnavailable",
            "AccessVoiceUnavailable", "MusicHelp", "MusicSaveFailed",
        };
    }
}
