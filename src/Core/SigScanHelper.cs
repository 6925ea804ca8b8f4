using System;
using System.Diagnostics;

namespace EVROTEC.Accessibility.Core
{
    /// <summary>
    /// Local memory scanner: scans the game exe's loaded memory directly.
    /// Simple byte-pattern scan via raw pointer reads.
    /// </summary>
    static class SigScanHelper
    {
        private static nuint _baseAddress;
        private static int _moduleSize;
        private static bool _initialized;

        public static nint BaseAddress => (nint)_baseAddress;

        public static void Initialize()
        {
            var module = Process.GetCurrentProcess().MainModule;
            if (module == null)
            {
                Logger.Log("SigScan", "FAILED: Could not get main module");
                return;
            }

            _baseAddress = (nuint)module.BaseAddress;
            // ModuleMemorySize is the mapped image size. Scans stay within [base, base + size) of
            // the main executable only.
            _moduleSize = module.ModuleMemorySize;
            _initialized = true;
            Logger.Log("SigScan", $"Initialized: base=0x{_baseAddress:X16}, size=0x{_moduleSize:X}");
        }

        /// <summary>
        /// Scans loaded memory for a hex-byte pattern (e.g. "48 89 5C 24 ?? 57 48 83 EC").
        /// Wildcards are written as "??". Returns the absolute address of the first match,
        /// or nuint.Zero if not found.
        /// </summary>
        public static unsafe nuint FindPattern(string name, string pattern, int startOffset = 0)
        {
            if (!_initialized) { Logger.Log("SigScan", $"Not initialized, cannot scan for: {name}"); return 0; }

            // Tokens are separated by single spaces, and repeated spaces are ignored. An empty
            // pattern produces zero tokens and matches at startOffset.
            var bytes = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var patternBytes = new byte[bytes.Length];
            var mask = new bool[bytes.Length]; // true = must match

            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == "??")
                {
                    mask[i] = false;
                }
                else
                {
                    // Every non-"??" token must be a hex byte. Anything else makes Convert.ToByte
                    // throw, not return a miss.
                    patternBytes[i] = Convert.ToByte(bytes[i], 16);
                    mask[i] = true;
                }
            }

            var basePtr = (byte*)_baseAddress;
            // The scan end leaves room for the full pattern. For a 0x1000-byte module and a 9-byte
            // pattern, the last offset tried is 0xFF7.
            int scanEnd = _moduleSize - bytes.Length;

            // The scan reads raw image bytes with no readability check. Only the first match from
            // startOffset is returned.
            for (int offset = startOffset; offset <= scanEnd; offset++)
            {
                bool match = true;
                for (int j = 0; j < bytes.Length; j++)
                {
                    // Wildcard positions are skipped entirely, so the byte at that position is
                    // never compared.
                    if (!mask[j]) continue;
                    if (basePtr[offset + j] != patternBytes[j]) { match = false; break; }
                }

                if (match)
                {
                    nuint addr = _baseAddress + (nuint)offset;
                    Logger.Log("SigScan", $"HIT: {name} at 0x{addr:X16} (offset: 0x{offset:X})");
                    return addr;
                }
            }

            Logger.Log("SigScan", $"MISS: {name} pattern not found: {pattern}");
            return 0;
        }

        /// <summary>
        /// Scans for a pattern, then assumes the found address is a call instruction
        /// (5 bytes: E8 + rel32) and resolves the call target.
        /// Returns the target address of the call, or nuint.Zero if pattern not found.
        /// </summary>
        public static unsafe nuint FindPatternFollowCall(string name, string pattern, int callInstructionOffset = 0)
        {
            nuint patternAddr = FindPattern(name, pattern);
            if (patternAddr == 0) return 0;

            var callInstr = (byte*)patternAddr + callInstructionOffset;
            // The rel32 sits after the E8 opcode and is relative to the next instruction. For
            // example, a call at 0x1000 with rel32 0x20 targets 0x1025.
            int relOffset = *(int*)(callInstr + 1);
            // A negative rel32 is sign-extended through the int arithmetic, so backward calls
            // resolve correctly.
            nuint target = (nuint)(callInstr + 5 + relOffset);
            Logger.Log("SigScan", $"  -> {name} call target: 0x{target:X16}");
            return target;
        }

        /// <summary>
        /// Resolves a RIP-relative address from an instruction at a given offset.
        /// Reads the disp32 at (instruction_address + offsetFromInstruction) and
        /// returns (instruction_address + instructionLength + disp32).
        /// </summary>
        public static unsafe nuint ResolveRipRelative(nuint instructionAddress, int offsetFromInstruction, int instructionLength)
        {
            // The target is relative to the end of the instruction. For example, a 7-byte
            // instruction at 0x2000 with disp32 0x100 at offset 3 resolves to 0x2107.
            int disp32 = *(int*)((byte*)instructionAddress + offsetFromInstruction);
            return (nuint)((byte*)instructionAddress + instructionLength + disp32);
        }
    }
}
